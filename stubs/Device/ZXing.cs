// Stands in for ZXing.Net.Mobile.Forms (ZXing, ZXing.Mobile, ZXing.Net.Mobile.Forms): the scanner page
// has no camera; a person types the code's text into its entry and presses its button, which raises
// OnScanResult with that text while the page is scanning (from appearing to disappearing).
using System.Collections.Generic;
using Xamarin.Forms;
using ZXing.Mobile;

namespace ZXing
{
    public enum BarcodeFormat
    {
        QR_CODE
    }

    public class Result
    {
        public Result(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }
}

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public List<BarcodeFormat> PossibleFormats { get; set; }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerPage : ContentPage
    {
        public delegate void ScanResultDelegate(Result result);

        public event ScanResultDelegate OnScanResult;

        public bool IsScanning { get; set; }

        public ZXingScannerPage(MobileBarcodeScanningOptions options = null)
        {
            var scannedText = new Entry { Placeholder = "Scanned text" };
            var scanButton = new Button { Text = "Scan" };

            scanButton.Clicked += (sender, e) =>
            {
                if (IsScanning)
                {
                    OnScanResult?.Invoke(new Result(scannedText.Text));
                }
            };

            Content = new StackLayout { Children = { scannedText, scanButton } };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            IsScanning = true;
        }

        protected override void OnDisappearing()
        {
            IsScanning = false;
            base.OnDisappearing();
        }
    }
}
