using System.Net.Http.Json;
using Microsoft.Maui.Storage;
using CalneRel.Helpers;

namespace CalneRel.Views
{
    public partial class ProductImportPage : ContentPage
    {
        private sealed partial class tk
        {
        }
    }
}
