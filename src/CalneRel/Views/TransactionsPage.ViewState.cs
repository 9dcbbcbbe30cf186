/*
 * Gives TransactionsPage's nested ViewState class a public constructor that performs no work.
 */
using CalneRel.Core;

namespace CalneRel.Views
{
    public partial class TransactionsPage : ContentPage
    {
        private sealed partial class ViewState
        {
            public ViewState()
            {
            }
        }
    }
}
