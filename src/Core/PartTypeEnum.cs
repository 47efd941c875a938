/*
 * Names the kinds of record whose history can be asked for; only Order exists.
 */
namespace Core.Enum.Table;

public enum PartTypeEnum
{
    Order
}
