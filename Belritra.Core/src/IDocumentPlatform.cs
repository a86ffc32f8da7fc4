/*
 * Platform hooks for text recognition, PDF page rendering and JPEG re-encoding.
 */
namespace Belritra;

public interface IDocumentPlatform
{
    List<Layout.Line> Ocr(byte[] image);
    byte[] RenderPdfPage(string path, int index, int longSide);
    byte[] Jpeg(byte[] image, int longSide, int quality);
}
