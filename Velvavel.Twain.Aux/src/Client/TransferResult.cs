/*
 * Carries the outcome of one image transfer; a non-null Error marks a failure, and PageCount
 * starts at 1 so single-image results need not set it.
 */
using System;

using System.Drawing;

using Velvavel.Twain.Aux.Contracts;

namespace Velvavel.Twain.Aux.Client {
    public sealed class TransferResult {
        public TransferMode Mode { get; set; }
        public NativeImageFormat Format { get; set; }
        public Byte[] Data { get; set; }
        public Image Image { get; set; }
        public String FilePath { get; set; }
        public ImageInfoDto ImageInfo { get; set; }
        public Int32 PageCount { get; set; }=1;
        public Boolean IsMemFile { get; set; }
        public String TiffCompression { get; set; }
        public String Error { get; set; }
    }
}
