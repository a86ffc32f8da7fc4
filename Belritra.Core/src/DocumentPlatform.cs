/*
 * Holds a replaceable platform service for OCR, PDF page rendering and JPEG encoding; the default
 * returns empty lines and nulls.
 */
using System.Collections.Generic;

namespace Belritra {
public static class DocumentPlatform {
    public static IDocumentPlatform Current = new None();

    sealed class None : IDocumentPlatform {
        public List<Layout.Line> Ocr(byte[] image) => [];

        public byte[] RenderPdfPage(string path, int index, int longSide) => null;

        public byte[] Jpeg(byte[] image, int longSide, int quality) => null;
    }
}

}
