/*
 * Holds the page state of a Blazor component that requires an authorized user: visibility and
 * spinner flags that start false, a selected index starting at zero, and a selected SMS.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;

using Radzen;

using System.Text.Json;

using static torveDex.Data.Settings;
using torveDex.Services;

namespace torveDex.Components.Pages;

[Authorize]
public partial class General : ComponentBase {
    private bool hideKamar = false;
    private bool showADCheckSpinner = false;
    private bool showEmailSpinner = false;
    private bool googleAuthFileExists = false;
    private int selectedIndex = 0;
    /// <summary>
    /// Nullable, so no SMS is selected until one is assigned.
    /// </summary>
    private SMS? selectedSMS;
}
