/*
 * Shows one input dialog that accepts a swiped card, a scanned barcode or a typed card number,
 * then reduces whichever result comes back to a single string.
 */
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.View;

namespace LormeDor.Front.Plugin.LogusDiscount.CardReader
{
    class CardReader : ICardReader
    {
        public string ReadLogusCard(IViewManager viewManager)
        {
            var dialogResult = viewManager.ShowExtendedInputDialog("Logus", "Проведите картой или отсканируйте штрихкод", new ExtendedInputDialogSettings
            {
                TabTitleBarcode = "Просканируйте штрихкод",
                TabTitleNumericString = "Введите номер карты",
                EnableBarcode = true,
                EnableCardSlider = true,
                EnableNumericString = true,

            });

            // Each result type keeps its value in a different property: a typed number is
            // converted to text, and a swiped card yields its Track2 data.
            switch (dialogResult)
            {
                case StringInputDialogResult stringInputDialogResult:
                    return stringInputDialogResult.Result;
                case BarcodeInputDialogResult barcodeInputDialogResult:
                    return barcodeInputDialogResult.Barcode;
                case NumberInputDialogResult numberInputDialogResult:
                    return numberInputDialogResult.Number.ToString();
                case CardInputDialogResult cardInputDialogResult:
                    return cardInputDialogResult.Track2;
                // Any other result type gives an empty string, so callers should treat empty as no
                // card read.
                default:
                    return string.Empty;
            }
        }
    }
}
