/*
 * One row of an object's audit history, plus the search model that adds the object Id to paging.
 */
using Core.Model;
using Model.TuningSection;
using System;

namespace Log.Model;
public class ObjectHistoryModel
{
    public string ActionResult { get; set; }
    public DateTime Date { get; set; }
    public IPInfo IPInfo { get; set; }
    /// <summary>
    /// Browser and Platform carry the single-quoted JSON text stored in the log.
    /// </summary>
    public object Browser { get; set; }
    public string Device { get; set; }
    public object Platform { get; set; }
    public string Object { get; set; }
    /// <summary>
    /// Holds the anonymous profile projection, or null when the user is unknown.
    /// </summary>
    public object User { get; set; }
}
public class ObjectHistorySearchModel : SearchModel
{
    public int Id { get; set; }
}
