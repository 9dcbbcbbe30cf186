/*
 * Gives UsersSettingsPage's private nested UserEntryContext class a public parameterless
 * constructor that does nothing.
 */
using Microsoft.Extensions.DependencyInjection;
using CalneRel.Data;
using CalneRel.Helpers;
using CalneRel.Models;
using CalneRel.Services;

namespace CalneRel.Views;

public partial class UsersSettingsPage : SettingsSection
{
    private sealed partial class UserEntryContext
    {
        /// <summary>
        /// Runs no setup, so every field keeps its default value.
        /// </summary>
        public UserEntryContext()
        {
        }
    }
}
