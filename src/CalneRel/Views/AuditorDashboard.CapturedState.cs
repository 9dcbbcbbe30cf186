/*
 * Declares CapturedState as a private sealed nested class of the AuditorDashboard page, with a
 * public constructor that does nothing.
 */
using Microsoft.Maui.ApplicationModel;
using QRCoder;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platform;
using ZXing.Net.Maui;
using CalneRel.Models;
using CalneRel.Services;
using ZXing;


namespace CalneRel.Views
{
    public partial class AuditorDashboard : global::Microsoft.Maui.Controls.ContentPage
    {
        private sealed partial class CapturedState
        {
            /// <summary>
            /// The body is empty, so building an instance does no work of its own.
            /// </summary>
            public CapturedState()
            {
            }
        }
    }
}
