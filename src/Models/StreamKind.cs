/*
 * Labels a camera stream as main, sub, or not yet known.
 */
namespace WelbeTia.Models
{
public enum StreamKind
{

    Unknown, Main, Sub
}
}
