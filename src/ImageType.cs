/*
 * Names three image formats, TIFF, JPEG and PNG, as enum values.
 */
namespace PdfTools.Shell;

public enum ImageType
{
    TIFF,
    JPEG,
    PNG,
}
