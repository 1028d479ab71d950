/*
 * Code-behind for the student settings page. Four Radzen grids edit the OU entries, AD attributes,
 * AD groups and account exceptions held in the student section of the live settings. OnInitialized
 * reads those lists and the attribute catalogue, and the first render then loads every OU and
 * group from the directory. Each grid runs the same cycle: Edit captures the row's original
 * values, Save validates the row and hands it to the grid, Cancel writes the captured values back,
 * and Create or Delete changes the settings list and refreshes the bound list. Delete refuses the
 * rows the settings must keep.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using Radzen;
using Radzen.Blazor;
using torveDex.Data;
using static torveDex.Data.Settings;
using static torveDex.Data.Settings.UserObject.ADGroup;
using GroupType = torveDex.Data.Settings.UserObject.ADGroup.GroupType;
using torveDex.Services;
using static torveDex.Services.ADUtilities;

namespace torveDex.Components.Pages
{
    public partial class Students
    {
        [Inject] private Radzen.NotificationService NotificationService { get; set; }
        [Inject] private DialogService DialogService { get; set; }
        [Inject] private ADUtilities _adutilities { get; set; }
        [Inject] private ISettingsService _settingsservice { get; set; }
        /// <summary>
        /// The handlers below read the settings through CurrentValue and add and remove entries on
        /// its lists directly.
        /// </summary>
        [Inject] private IOptionsMonitor<Data.Settings> _settings { get; set; }
        [Inject] private IJSRuntime JS { get; set; }
        /// <summary>
        /// The sixteen OU types a row may take. EditOURow and InsertOURow copy this list and drop
        /// the types already used, so ouTypes offers only types that no other entry holds.
        /// </summary>
        private List<string> ouTypesBase = new List<string>() { "Base", "Year 0", "Year 1", "Year 2", "Year 3", "Year 4", "Year 5", "Year 6", "Year 7", "Year 8", "Year 9", "Year 10", "Year 11", "Year 12", "Year 13", "Leaver" };
        private IEnumerable<string> ouTypes = new List<string>();
        /// <summary>
        /// Pairs the numeric option values 0 to 2 with the labels for each username choice.
        /// </summary>
        private IEnumerable<KeyValuePair<int, string>> UsernameHandler = new List<KeyValuePair<int, string>>
        {
            new KeyValuePair<int, string>(0, "Data Source"),
            new KeyValuePair<int, string>(1, "Derived from Email Address"),
            new KeyValuePair<int, string>(2, "Defined Format")
        };
        /// <summary>
        /// The attribute names AttributeRequired checks; the match is exact and case-sensitive.
        /// </summary>
        private List<string> requiredAttributes = new List<string> { "sAMAccountName", "givenName", "sn", "displayName", "cn", "userPrincipalName" };
        /// <summary>
        /// Runs before the first render, so the grids have their settings data from the start. The
        /// directory OUs and groups arrive later, in LoadObjects.
        /// </summary>
        protected override void OnInitialized()
        {
            studentOUs = _settings.CurrentValue.Students.OUs;
            studentAttributes = _settings.CurrentValue.Students.ADAttributes;
            studentGroups = _settings.CurrentValue.Students.ADGroups.Groups;
            studentExceptions = _settings.CurrentValue.Students.AccountExceptions;
            adAttributes = _adutilities.GetAttributeList();
        }

        /// <summary>
        /// Directory loading waits until after the first render so the page shows before the
        /// queries run. Later renders skip it.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender)
            {
                LoadObjects();
            }
        }

        private async Task LoadObjects()
        {
            ouList = _adutilities.GetAllOUs(null);
            _groupdirectoryobjects = _adutilities.GetAllGroups(null);
            // A render does not follow OnAfterRender on its own, so StateHasChanged is queued
            // through InvokeAsync to show the loaded OUs and groups.
            InvokeAsync(StateHasChanged);
        }

        private void ShowNotification(NotificationMessage message)
        {
            NotificationService.Notify(message);
        }

        /// <summary>
        /// Returns true only when the name is one of the six in requiredAttributes.
        /// </summary>
        private bool AttributeRequired(string attribute)
        {
            if (requiredAttributes.Contains(attribute))
            {
                return true;
            }
            return false;
        }

        #region ou entry
        private string _ousearchText = string.Empty;
        /// <summary>
        /// The setter writes only when the text differs. CancelOUEdit clears the backing field
        /// directly.
        /// </summary>
        public string OUSearchText
        {
            get => _ousearchText;
            set
            {
                if (_ousearchText != value)
                {
                    _ousearchText = value;
                }
            }
        }
        /// <summary>
        /// Clears the row references that mark an edit or insert in progress. Every OU handler that
        /// ends an operation calls it first.
        /// </summary>
        private void ResetOU()
        {
            ouentryToUpdate = null;
            ouentryToInsert = null;
        }

        /// <summary>
        /// Captures the row's Type and DN so CancelOUEdit can restore them. It then limits ouTypes
        /// to types that other entries do not use, while keeping this row's own type. Example: with
        /// entries Base and Year 3, editing the Year 3 row offers every type except Base.
        /// </summary>
        private async Task EditOURow(OUEntry ouentry)
        {
            ouentryType = ouentry.Type;
            ouentryDn = ouentry.DN;

            var updatedOUTypes = new List<string>();
            foreach (var type in ouTypesBase)
            {
                updatedOUTypes.Add(type);
            }
            foreach (var existingtype in studentOUs)
            {
                if (existingtype.Type != ouentryType)
                {
                    updatedOUTypes.Remove(existingtype.Type);
                }
            }

            ouTypes = updatedOUTypes;
            ouentryToUpdate = ouentry;
            await ouentryGrid.EditRow(ouentry);
        }
        private void OnUpdateOURow(OUEntry ouentry)
        {
            ResetOU();
        }
        /// <summary>
        /// The checks run in order: both fields blank, then DN blank, then Type blank.
        /// Whitespace-only text counts as blank, and only a row with both fields filled reaches
        /// UpdateRow.
        /// </summary>
        private async Task SaveOURow(OUEntry ouentry)
        {
            if (string.IsNullOrWhiteSpace(ouentry.Type) && string.IsNullOrWhiteSpace(ouentry.DN))
            {
                await DialogService.Alert("Cannot add an empty OU Entry", "Empty Entry", new AlertOptions() { OkButtonText = "OK" });
            }
            else if (!string.IsNullOrWhiteSpace(ouentry.Type) && string.IsNullOrWhiteSpace(ouentry.DN))
            {
                await DialogService.Alert("Distinguished Name field cannot be empty", "DN Required", new AlertOptions() { OkButtonText = "OK" });
            }
            else if (string.IsNullOrWhiteSpace(ouentry.Type) && !string.IsNullOrWhiteSpace(ouentry.DN))
            {
                await DialogService.Alert("OU Type field cannot be empty", "OU Type Required", new AlertOptions() { OkButtonText = "OK" });
            }
            else
            {
                await ouentryGrid.UpdateRow(ouentry);
            }
        }
        /// <summary>
        /// Writes back the values EditOURow captured, which undoes whatever the editor changed on
        /// the row object. It then clears the captures and the search text so a later cancel cannot
        /// restore stale values.
        /// </summary>
        private void CancelOUEdit(OUEntry ouentry)
        {
            ResetOU();
            if (ouentry.Type != ouentryType)
            {
                ouentry.Type = ouentryType;
            }
            if (ouentry.DN != ouentryDn)
            {
                ouentry.DN = ouentryDn;
            }
            ouentryGrid.CancelEditRow(ouentry);
            _ousearchText = string.Empty;
            ouentryType = null;
            ouentryDn = null;
        }
        /// <summary>
        /// Rows typed "Base" cannot be deleted. A row not yet in settings (an unsaved insert) is
        /// only cancelled. Reference equality decides Contains unless OUEntry overrides Equals.
        /// </summary>
        private async Task DeleteOURow(OUEntry ouentry)
        {
            ResetOU();
            if (ouentry.Type == "Base")
            {
                await DialogService.Alert("The Base OU entry is required and should be set to the top level OU of your student OUs.", "Base OU Required", new AlertOptions() { OkButtonText = "OK" });
                // Cancels any open edit and reloads so the Base row shows unchanged.
                ouentryGrid.CancelEditRow(ouentry);
                await ouentryGrid.Reload();
            }
            else if (_settings.CurrentValue.Students.OUs.Contains(ouentry))
            {
                _settings.CurrentValue.Students.OUs.Remove(ouentry);
                studentOUs = _settings.CurrentValue.Students.OUs.ToList();
                await ouentryGrid.Reload();
            }
            else
            {
                ouentryGrid.CancelEditRow(ouentry);
                await ouentryGrid.Reload();
            }
        }
        /// <summary>
        /// Unlike EditOURow, this removes every type already used, so a new row can only take a
        /// free type. With all sixteen taken, ouTypes is empty.
        /// </summary>
        private async Task InsertOURow()
        {
            var updatedOUTypes = new List<string>();
            foreach (var type in ouTypesBase)
            {
                updatedOUTypes.Add(type);
            }
            foreach (var existingtype in studentOUs)
            {
                updatedOUTypes.Remove(existingtype.Type);
            }

            ouTypes = updatedOUTypes;
            ouentryToInsert = new OUEntry();
            await ouentryGrid.InsertRow(ouentryToInsert);
        }
        /// <summary>
        /// Adds the committed new row to the live settings list, rebuilds studentOUs from it, and
        /// clears ouentryToInsert so no insert stays marked as pending.
        /// </summary>
        private void OnCreateOURow(OUEntry ouentry)
        {
            _settings.CurrentValue.Students.OUs.Add(ouentry);
            studentOUs = _settings.CurrentValue.Students.OUs.ToList();
            ouentryToInsert = null;
        }
        #endregion

        #region attribute entry
        private void ResetAttribute()
        {
            attributeentryToUpdate = null;
            attributeentryToInsert = null;
        }
        /// <summary>
        /// Captures the original attribute name and value for CancelAttributeEdit. It then reloads
        /// the catalogue and removes names held by other entries, keeping this row's own name so it
        /// stays selectable.
        /// </summary>
        private async Task EditAttributeRow(AttributeEntry attributeentry)
        {
            attributeAttribute = attributeentry.Attribute;
            attributeValue = attributeentry.Value;

            var updatedAttributeTypes = _adutilities.GetAttributeList();
            foreach (var existingtype in studentAttributes)
            {
                if (existingtype.Attribute != attributeAttribute)
                {
                    // Only the first catalogue item with that name is removed.
                    var itemToRemove = updatedAttributeTypes.Where(x => x.Attribute == existingtype.Attribute).FirstOrDefault();
                    if (itemToRemove != null)
                    {
                        updatedAttributeTypes.Remove(itemToRemove);
                    }
                }
            }

            adAttributes = updatedAttributeTypes;
            attributeentryToUpdate = attributeentry;
            await attributeGrid.EditRow(attributeentry);
        }
        /// <summary>
        /// Also clears the captured name and value, because the update has committed them.
        /// </summary>
        private void OnUpdateAttributeRow(AttributeEntry attributeentry)
        {
            ResetAttribute();
            attributeValue = null;
            attributeAttribute = null;
        }
        private async Task SaveAttributeRow(AttributeEntry attributeentry)
        {
            // IsNullOrEmpty lets whitespace-only values through. The alert message is rendered as
            // markup, which is why it carries a line-break tag and escaped angle brackets around
            // the clear keyword.
            if (string.IsNullOrEmpty(attributeentry.Value))
            {
                await DialogService.Alert("Attributes cannot have an empty value.<br>To clear an attribute, use &lt;clear&gt; as the value.", "Empty Attribute Value", new AlertOptions() { OkButtonText = "Ok" });
            }
            else
            {
                await attributeGrid.UpdateRow(attributeentry);
            }
        }
        /// <summary>
        /// Restores the captured name and value on the row before cancelling, then clears the
        /// captures.
        /// </summary>
        private void CancelAttributeEdit(AttributeEntry attributeentry)
        {
            ResetAttribute();
            if (attributeentry.Value != attributeValue)
            {
                attributeentry.Value = attributeValue;
            }
            if (attributeentry.Attribute != attributeAttribute)
            {
                attributeentry.Attribute = attributeAttribute;
            }
            attributeGrid.CancelEditRow(attributeentry);
            attributeValue = null;
            attributeAttribute = null;
        }
        /// <summary>
        /// Refuses userPrincipalName, sAMAccountName, givenName and sn with an alert and leaves the
        /// row in place; the name match is case-sensitive. Any other row is removed from settings
        /// when present there, and otherwise only cancelled as an unsaved insert.
        /// </summary>
        private async Task DeleteAttributeRow(AttributeEntry attributeentry)
        {
            ResetAttribute();
            if (attributeentry.Attribute == "userPrincipalName")
            {
                await DialogService.Alert("The 'userPrincipalName' attribute (User Principal Name) is required and should be set to: {username}@domain.school.nz", "userPrincipalName Required", new AlertOptions() { OkButtonText = "OK" });
                attributeGrid.CancelEditRow(attributeentry);
                await attributeGrid.Reload();
            }
            else if (attributeentry.Attribute == "sAMAccountName")
            {
                await DialogService.Alert("The 'sAMAccountName' attribute (Username) is required and should ideally be set to: {username}", "sAMAccountName Required", new AlertOptions() { OkButtonText = "OK" });
                attributeGrid.CancelEditRow(attributeentry);
                await attributeGrid.Reload();
            }
            else if (attributeentry.Attribute == "givenName")
            {
                await DialogService.Alert("The 'givenName' attribute (First Name) is required.", "givenName Required", new AlertOptions() { OkButtonText = "OK" });
                attributeGrid.CancelEditRow(attributeentry);
                await attributeGrid.Reload();
            }
            else if (attributeentry.Attribute == "sn")
            {
                await DialogService.Alert("The 'sn' attribute (Last Name) is required.", "sn Required", new AlertOptions() { OkButtonText = "OK" });
                attributeGrid.CancelEditRow(attributeentry);
                await attributeGrid.Reload();
            }
            else if (_settings.CurrentValue.Students.ADAttributes.Contains(attributeentry))
            {
                _settings.CurrentValue.Students.ADAttributes.Remove(attributeentry);
                studentAttributes = _settings.CurrentValue.Students.ADAttributes;
                await attributeGrid.Reload();
            }
            else
            {
                attributeGrid.CancelEditRow(attributeentry);
                await attributeGrid.Reload();
            }
        }
        /// <summary>
        /// Builds the choices the same way as EditAttributeRow, but keeps only a name equal to
        /// attributeAttribute. When no edit capture is held, that value is null and every
        /// configured name is removed.
        /// </summary>
        private async Task InsertAttributeRow()
        {
            var updatedAttributeTypes = _adutilities.GetAttributeList();

            foreach (var existingtype in studentAttributes)
            {
                if (existingtype.Attribute != attributeAttribute)
                {
                    var itemToRemove = updatedAttributeTypes.Where(x => x.Attribute == existingtype.Attribute).FirstOrDefault();
                    if (itemToRemove != null)
                    {
                        updatedAttributeTypes.Remove(itemToRemove);
                    }
                }

            }

            adAttributes = updatedAttributeTypes;
            attributeentryToInsert = new AttributeEntry();
            await attributeGrid.InsertRow(attributeentryToInsert);
        }
        private void OnCreateAttributeRow(AttributeEntry attributeentry)
        {
            _settings.CurrentValue.Students.ADAttributes.Add(attributeentry);
            // ToList gives studentAttributes a list that is separate from the settings one.
            studentAttributes = _settings.CurrentValue.Students.ADAttributes.ToList();
            attributeentryToInsert = null;
        }
        #endregion

        #region group entry

        private string _groupsearchText = string.Empty;
        /// <summary>
        /// Uses the same write-only-on-change setter as OUSearchText. CancelGroupEdit clears the
        /// backing field directly.
        /// </summary>
        public string GroupSearchText
        {
            get => _groupsearchText;
            set
            {
                if (_groupsearchText != value)
                {
                    _groupsearchText = value;
                }
            }
        }
        private void ResetGroup()
        {
            groupentryToUpdate = null;
            groupentryToInsert = null;
        }
        /// <summary>
        /// Captures Type and Dn for CancelGroupEdit. Unlike the OU and attribute grids, no choice
        /// list is narrowed here.
        /// </summary>
        private async Task EditGroupRow(Data.Settings.UserObject.ADGroup.Group groupentry)
        {
            groupType = groupentry.Type;
            groupDn = groupentry.Dn;
            groupentryToUpdate = groupentry;
            await groupGrid.EditRow(groupentry);
        }
        private void OnUpdateGroupRow(Data.Settings.UserObject.ADGroup.Group groupentry)
        {
            ResetGroup();
        }
        /// <summary>
        /// Only an empty Dn is rejected; the Type is not checked.
        /// </summary>
        private async Task SaveGroupRow(Data.Settings.UserObject.ADGroup.Group groupentry)
        {
            if (string.IsNullOrEmpty(groupentry.Dn))
            {
                await DialogService.Alert("Group entry cannot have an empty DN value.<br>Please select a group from the dropdown list.", "Empty Group DN", new AlertOptions() { OkButtonText = "Ok" });
            }
            else
            {
                await groupGrid.UpdateRow(groupentry);
            }
        }
        /// <summary>
        /// Restores the captured Type and Dn. Afterwards only groupDn and the search text are
        /// cleared, and groupType keeps its value until the next edit captures a new one.
        /// </summary>
        private void CancelGroupEdit(Data.Settings.UserObject.ADGroup.Group groupentry)
        {
            ResetGroup();
            if (groupentry.Type != groupType)
            {
                groupentry.Type = groupType;
            }
            if (groupentry.Dn != groupDn)
            {
                groupentry.Dn = groupDn;
            }
            groupGrid.CancelEditRow(groupentry);
            _groupsearchText = string.Empty;
            groupDn = null;
        }
        /// <summary>
        /// A row of type Default cannot be deleted. Other rows are removed from settings when
        /// present there, and otherwise treated as an unsaved insert and cancelled.
        /// </summary>
        private async Task DeleteGroupRow(Data.Settings.UserObject.ADGroup.Group groupentry)
        {
            ResetGroup();
            if (groupentry.Type == GroupType.Default)
            {
                await DialogService.Alert("The 'Default' group type is required and should be set to the 'Domain Users' group of your AD.", "Default Group Required", new AlertOptions() { OkButtonText = "OK" });
                groupGrid.CancelEditRow(groupentry);
                await groupGrid.Reload();
            }
            else if (_settings.CurrentValue.Students.ADGroups.Groups.Contains(groupentry))
            {
                _settings.CurrentValue.Students.ADGroups.Groups.Remove(groupentry);
                studentGroups = _settings.CurrentValue.Students.ADGroups.Groups;
                await groupGrid.Reload();
            }
            else
            {
                groupGrid.CancelEditRow(groupentry);
                await groupGrid.Reload();
            }
        }
        private async Task InsertGroupRow()
        {
            // Inserted rows start as Common rather than Default.
            groupentryToInsert = new Data.Settings.UserObject.ADGroup.Group() { Type = GroupType.Common };
            await groupGrid.InsertRow(groupentryToInsert);
        }
        /// <summary>
        /// Adds the committed row to the live settings groups and clears the pending insert.
        /// </summary>
        private void OnCreateGroupRow(Data.Settings.UserObject.ADGroup.Group groupentry)
        {
            _settings.CurrentValue.Students.ADGroups.Groups.Add(groupentry);
            studentGroups = _settings.CurrentValue.Students.ADGroups.Groups;
            groupentryToInsert = null;
        }
        #endregion

        #region exception entry
        private void ResetException()
        {
            exceptionToUpdate = null;
            exceptionToInsert = null;
        }

        /// <summary>
        /// Captures the Exception text so CancelExceptionEdit can restore it.
        /// </summary>
        private async Task EditExceptionRow(Data.Settings.UserObject.AccountException exception)
        {
            exceptionException = exception.Exception;
            exceptionToUpdate = exception;
            await exceptionGrid.EditRow(exception);
        }
        private void OnUpdateExceptionRow(Data.Settings.UserObject.AccountException exception)
        {
            ResetException();
        }
        /// <summary>
        /// Rejects null or empty text; whitespace-only text is accepted.
        /// </summary>
        private async Task SaveExceptionRow(Data.Settings.UserObject.AccountException exception)
        {
            if (string.IsNullOrEmpty(exception.Exception))
            {
                await DialogService.Alert("Account Exception value cannot be blank.<br>Please enter a username.", "Empty Account Exception", new AlertOptions() { OkButtonText = "Ok" });
            }
            else
            {
                await exceptionGrid.UpdateRow(exception);
            }
        }
        /// <summary>
        /// Restores the captured text before cancelling, then clears the capture.
        /// </summary>
        private void CancelExceptionEdit(Data.Settings.UserObject.AccountException exception)
        {
            ResetException();
            if (exception.Exception != exceptionException)
            {
                exception.Exception = exceptionException;
            }
            exceptionGrid.CancelEditRow(exception);
            exceptionException = null;
        }
        /// <summary>
        /// No exception row is protected. A row present in settings is removed, and any other row
        /// is cancelled as an unsaved insert.
        /// </summary>
        private async Task DeleteExceptionRow(Data.Settings.UserObject.AccountException exception)
        {
            ResetException();
            if (_settings.CurrentValue.Students.AccountExceptions.Contains(exception))
            {
                _settings.CurrentValue.Students.AccountExceptions.Remove(exception);
                studentExceptions = _settings.CurrentValue.Students.AccountExceptions;
                await exceptionGrid.Reload();
            }
            else
            {
                exceptionGrid.CancelEditRow(exception);
                await exceptionGrid.Reload();
            }
        }
        /// <summary>
        /// Starts a blank row; its text is checked later, in SaveExceptionRow.
        /// </summary>
        private async Task InsertExceptionRow()
        {
            exceptionToInsert = new Data.Settings.UserObject.AccountException();
            await exceptionGrid.InsertRow(exceptionToInsert);
        }
        /// <summary>
        /// Adds the committed row to the live settings exceptions and clears the pending insert.
        /// </summary>
        private void OnCreateExceptionRow(Data.Settings.UserObject.AccountException exception)
        {
            _settings.CurrentValue.Students.AccountExceptions.Add(exception);
            studentExceptions = _settings.CurrentValue.Students.AccountExceptions;
            exceptionToInsert = null;
        }
        #endregion
    }
}
