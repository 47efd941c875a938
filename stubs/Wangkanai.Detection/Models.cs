// Stand-in for the Wangkanai.Detection package (7.4.0 can't be restored here: its dependencies are
// not served): the enums that the audit code names.
namespace Wangkanai.Detection.Models;

public enum Browser { Others, Chrome, Edge, Firefox, Safari, Opera }
public enum Platform { Others, Windows, Mac, iOS, Android, Linux }
public enum Processor { Others, x64, x86, ARM }
public enum Device { Others, Desktop, Mobile, Tablet }
