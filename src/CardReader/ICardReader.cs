/*
 * Contract for asking the user for a card identifier through a view manager.
 */
using Resto.Front.Api.UI;

namespace LormeDor.Front.Plugin.LogusDiscount.CardReader
{
    interface ICardReader
    {
        string ReadLogusCard(IViewManager viewManager);
    }
}
