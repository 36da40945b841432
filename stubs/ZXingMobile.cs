// Stand-in for the package ZXing.Net.Mobile.Forms, which no registry here serves: a barcode
// view that encodes its value with the served ZXing.Net, and a scanner view and page that take
// the code that the device's camera reads. Only the members that TelroRel uses.
using System;
using ZXing;
using ZXing.Common;
using Xamarin.Forms;

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingBarcodeImageView : Image
    {
        private string barcodeValue;

        public BarcodeFormat BarcodeFormat { get; set; }
        public EncodingOptions BarcodeOptions { get; set; } = new EncodingOptions();
        /// <summary>
        /// The encoded barcode, one bit a pixel.
        /// </summary>
        public BitMatrix Matrix { get; private set; }

        public string BarcodeValue
        {
            get { return barcodeValue; }
            set
            {
                barcodeValue = value;
                var writer = new BarcodeWriterGeneric { Format = BarcodeFormat, Options = BarcodeOptions };
                Matrix = string.IsNullOrEmpty(value) ? null : writer.Encode(value);
            }
        }
    }

    public class ZXingScannerView : View
    {
        public bool IsScanning { get; set; }
        public event Action<Result> OnScanResult;

        /// <summary>
        /// The camera hands in what it read; only a scanning view takes it.
        /// </summary>
        public void Scanned(Result result)
        {
            if (IsScanning)
                OnScanResult?.Invoke(result);
        }
    }

    public class ZXingScannerPage : ContentPage
    {
        public bool IsScanning { get; set; }
        public string DefaultOverlayTopText { get; set; }
        public string DefaultOverlayBottomText { get; set; }
        public event Action<Result> OnScanResult;

        /// <summary>
        /// The camera hands in what it read; only a scanning page takes it.
        /// </summary>
        public void Scanned(Result result)
        {
            if (IsScanning)
                OnScanResult?.Invoke(result);
        }
    }
}
