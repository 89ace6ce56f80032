/*
 * Kind of data a clipboard transfer carries, stored in one byte.
 */
namespace Common.Client.Models
{
    public enum ClipboardContentType : byte
    {
        Text,
        Bitmap,
        TIFF,
        FileDropList,
        Files
    }
}
