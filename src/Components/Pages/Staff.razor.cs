/*
 * A Blazor page at /Staff, open only to authorized users, that edits the staff section of the
 * application settings in four Radzen data grids: OU entries, AD attributes, AD groups and account
 * exceptions. Each grid follows one cycle. Edit snapshots the row's fields, Save validates and
 * calls UpdateRow, and the grid's update callback clears the pending markers. Cancel writes the
 * snapshot back, Insert adds a blank row, and the create callback appends it to the live settings
 * collection. Delete removes rows from settings unless they are protected. Directory OUs and
 * groups for the pick lists load after the first render.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Options;
using Radzen;
using Radzen.Blazor;
using static torveDex.Data.Settings;
using torveDex.Services;
using static torveDex.Data.Settings.UserObject.ADGroup;
using static torveDex.Services.ADUtilities;
using static torveDex.Data.Settings.UserObject;
using GroupType = torveDex.Data.Settings.UserObject.ADGroup.GroupType;
using Group = torveDex.Data.Settings.UserObject.ADGroup.Group;

namespace torveDex.Components.Pages
{
    [Authorize]
    [Route("/Staff")]
    public partial class Staff : ComponentBase
    {
        /// <summary>
        /// Every handler below calls EditRow, InsertRow, UpdateRow, CancelEditRow or Reload on one
        /// of these grids. This class never assigns them itself.
        /// </summary>
        RadzenDataGrid<OUEntry> ouentryGrid;
        RadzenDataGrid<AttributeEntry> attributeGrid;
        RadzenDataGrid<Group> groupGrid;
        RadzenDataGrid<AccountException> exceptionGrid;

        int selectedTabIndex;
    
        IList<OUEntry> selectedOU;
        IList<AttributeEntry> selectedAttribute;
        IList<Group> selectedGroup;
        IList<AccountException> selectedException;

        /// <summary>
        /// Data sources for the four grids. Each starts as the live settings collection. Some
        /// handlers later replace it with a ToList copy, which still holds the same row objects.
        /// </summary>
        IEnumerable<OUEntry> staffOUs;
        IEnumerable<AttributeEntry> staffAttributes;
        IEnumerable<Group> staffGroups;
        IEnumerable<AccountException> staffExceptions;

        /// <summary>
        /// Lookup lists filled by LoadObjects after the first render, so they are null while the
        /// page first renders.
        /// </summary>
        IEnumerable<DirectoryObject> ouList;
        IEnumerable<AttributeObject> adAttributes;


        /// <summary>
        /// Marks the row currently being edited or inserted in each grid. The matching Reset method
        /// clears both markers.
        /// </summary>
        OUEntry ouentryToUpdate;
        OUEntry ouentryToInsert;
        AttributeEntry attributeentryToUpdate;
        AttributeEntry attributeentryToInsert;
        Group groupentryToUpdate;
        Group groupentryToInsert;
        AccountException exceptionToUpdate;
        AccountException exceptionToInsert;

        /// <summary>
        /// Type and DN of the OU row as they were when editing began, so CancelOUEdit can put them
        /// back.
        /// </summary>
        string ouentryType;
        string ouentryDn;

        /// <summary>
        /// Attribute name and value of the row as they were when editing began. Cancel and update
        /// both clear them.
        /// </summary>
        string attributeAttribute;
        string attributeValue;

        /// <summary>
        /// Type and DN of the group row as they were when editing began, used by CancelGroupEdit.
        /// </summary>
        GroupType groupType;
        string groupDn;

        /// <summary>
        /// Exception text as it was when editing began, used by CancelExceptionEdit.
        /// </summary>
        string exceptionException;

        IEnumerable<DirectoryObject> _groupdirectoryobjects;

        [Inject] private DialogService DialogService { get; set; }
        [Inject] private ADUtilities _adutilities { get; set; }
        /// <summary>
        /// All reads and edits go through CurrentValue, the options instance that is current at the
        /// moment of each call.
        /// </summary>
        [Inject] private IOptionsMonitor<Data.Settings> _settings { get; set; }
        /// <summary>
        /// Staff OU types are "Base", "Leaver" and free text: with more than one OU, a staff member
        /// goes to the OU whose type matches their classification.
        /// </summary>
        private List<string> ouTypesBase = new List<string>() { "Base", "Leaver" };
        /// <summary>
        /// OU type choices offered to the row editor. EditOURow and InsertOURow rebuild it from
        /// ouTypesBase minus the types already in use.
        /// </summary>
        private IEnumerable<string> ouTypes = new List<string>();
        /// <summary>
        /// Username handling choices, each an integer key paired with a display label.
        /// </summary>
        private IEnumerable<KeyValuePair<int, string>> UsernameHandler = new List<KeyValuePair<int, string>>
        {
            new KeyValuePair<int, string>(0, "Data Source"),
            new KeyValuePair<int, string>(1, "Derived from Email Address"),
            new KeyValuePair<int, string>(2, "Defined Format")
        };
        /// <summary>
        /// Names that AttributeRequired reports as required. DeleteAttributeRow does not use this
        /// list; it protects userPrincipalName, sAMAccountName, givenName and sn by its own
        /// explicit checks.
        /// </summary>
        private List<string> requiredAttributes = new List<string> { "sAMAccountName", "givenName", "sn", "displayName", "cn", "userPrincipalName" };
        /// <summary>
        /// Binds the grid sources to the settings collections themselves, so rows added to or
        /// removed from settings appear after a grid Reload. adAttributes starts as the full list
        /// from GetAttributeList.
        /// </summary>
        protected override void OnInitialized()
        {
            staffOUs = _settings.CurrentValue.Staff.OUs;
            staffAttributes = _settings.CurrentValue.Staff.ADAttributes;
            staffGroups = _settings.CurrentValue.Staff.ADGroups.Groups;
            staffExceptions = _settings.CurrentValue.Staff.AccountExceptions;
            adAttributes = _adutilities.GetAttributeList();
        }

        /// <summary>
        /// Directory lookups run only once, after the first render, and not on later renders.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender)
            {
                LoadObjects();
            }
        }

        /// <summary>
        /// Both lookups are passed null. Calling StateHasChanged through InvokeAsync re-renders the
        /// page so the dropdowns pick up the loaded lists.
        /// </summary>
        private async Task LoadObjects()
        {
            ouList = _adutilities.GetAllOUs(null);
            _groupdirectoryobjects = _adutilities.GetAllGroups(null);
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// List&lt;string&gt;.Contains compares ordinally and is case-sensitive, so "sn" returns
        /// true and "SN" returns false.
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
        /// The setter stores a new value only when it differs and raises no change notification.
        /// CancelOUEdit resets the value through the backing field.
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
        /// Called at the start of update, cancel and delete so that no stale row stays marked as
        /// pending.
        /// </summary>
        private void ResetOU()
        {
            ouentryToUpdate = null;
            ouentryToInsert = null;
        }

        /// <summary>
        /// Keeps the row's current type in the choices and removes every type held by another row,
        /// so one type cannot be assigned twice. For example, if rows hold "Base" and "Leaver" and
        /// this row is "Leaver", the list keeps "Leaver" but not "Base". The original Type
        /// and DN are saved first so Cancel can restore them.
        /// </summary>
        private async Task EditOURow(OUEntry ouentry)
        {
            ouentryType = ouentry.Type;
            ouentryDn = ouentry.DN;

            // The list is copied rather than assigned so the Remove calls below never change
            // ouTypesBase.
            var updatedOUTypes = new List<string>();
            foreach (var type in ouTypesBase)
            {
                updatedOUTypes.Add(type);
            }
            foreach (var existingtype in staffOUs)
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
        /// <summary>
        /// Grid callback after UpdateRow commits. The grid rows are the same objects held in
        /// settings, so the edited values are already in place and only the markers need clearing.
        /// </summary>
        private void OnUpdateOURow(OUEntry ouentry)
        {
            ResetOU();
        }
        /// <summary>
        /// Each of the three error cases shows an alert and leaves the row in edit mode. UpdateRow
        /// runs only when both Type and DN are non-blank. Whitespace counts as blank, so Type
        /// "Leaver" with DN " " gives the DN Required alert.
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
        /// The editors write straight into the row object, so the snapshot values are copied back
        /// before the grid leaves edit mode. The snapshot and search text are then cleared for the
        /// next edit.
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
                await DialogService.Alert("The Base OU entry is required and should be set to the top level OU of your staff OUs.", "Base OU Required", new AlertOptions() { OkButtonText = "OK" });
                // A Base row that was in edit mode leaves edit mode and stays in the grid, and the
                // reload redraws it.
                ouentryGrid.CancelEditRow(ouentry);
                await ouentryGrid.Reload();
            }
            else if (_settings.CurrentValue.Staff.OUs.Contains(ouentry))
            {
                _settings.CurrentValue.Staff.OUs.Remove(ouentry);
                // The grid source is replaced with a fresh copy so the reload shows the shorter
                // list.
                staffOUs = _settings.CurrentValue.Staff.OUs.ToList();
                await ouentryGrid.Reload();
            }
            else
            {
                ouentryGrid.CancelEditRow(ouentry);
                await ouentryGrid.Reload();
            }
        }
        /// <summary>
        /// Insert offers only the base types that no row uses yet. If a row already holds "Base",
        /// only "Leaver" is offered. If rows hold both, the list is empty. The new OUEntry joins
        /// settings only when OnCreateOURow runs.
        /// </summary>
        private async Task InsertOURow()
        {
            var updatedOUTypes = new List<string>();
            foreach (var type in ouTypesBase)
            {
                updatedOUTypes.Add(type);
            }
            foreach (var existingtype in staffOUs)
            {
                updatedOUTypes.Remove(existingtype.Type);
            }

            ouTypes = updatedOUTypes;
            ouentryToInsert = new OUEntry();
            await ouentryGrid.InsertRow(ouentryToInsert);
        }
        /// <summary>
        /// Grid callback after an insert is committed. It appends the row to the settings list,
        /// points the grid at a fresh copy that includes it, and clears the insert marker.
        /// </summary>
        private void OnCreateOURow(OUEntry ouentry)
        {
            _settings.CurrentValue.Staff.OUs.Add(ouentry);
            staffOUs = _settings.CurrentValue.Staff.OUs.ToList();
            ouentryToInsert = null;
        }
        #endregion

        #region attribute entry
        /// <summary>
        /// Clears both attribute row markers. Unlike OnUpdateAttributeRow, it leaves the snapshot
        /// fields alone.
        /// </summary>
        private void ResetAttribute()
        {
            attributeentryToUpdate = null;
            attributeentryToInsert = null;
        }
        /// <summary>
        /// Fetches a fresh attribute list and removes every attribute name used by another row,
        /// matching on Attribute, while keeping the current row's own name. For example, with rows
        /// givenName and sn, editing sn offers sn but not givenName.
        /// </summary>
        private async Task EditAttributeRow(AttributeEntry attributeentry)
        {
            attributeAttribute = attributeentry.Attribute;
            attributeValue = attributeentry.Value;

            var updatedAttributeTypes = _adutilities.GetAttributeList();
            foreach (var existingtype in staffAttributes)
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
            attributeentryToUpdate = attributeentry;
            await attributeGrid.EditRow(attributeentry);
        }
        /// <summary>
        /// Grid callback after an edit commits. It clears the markers and both snapshot fields.
        /// </summary>
        private void OnUpdateAttributeRow(AttributeEntry attributeentry)
        {
            ResetAttribute();
            attributeValue = null;
            attributeAttribute = null;
        }
        /// <summary>
        /// IsNullOrEmpty is used here, so a value made only of spaces passes, unlike SaveOURow,
        /// which rejects whitespace.
        /// </summary>
        private async Task SaveAttributeRow(AttributeEntry attributeentry)
        {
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
        /// Restores the snapshot value and name onto the row object before leaving edit mode, then
        /// clears the snapshot.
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
        /// The four protected names are matched exactly and case-sensitively. Any other row is
        /// removed from settings if present, and a row not yet in settings is only cancelled out of
        /// edit mode.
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
            else if (_settings.CurrentValue.Staff.ADAttributes.Contains(attributeentry))
            {
                _settings.CurrentValue.Staff.ADAttributes.Remove(attributeentry);
                // Here the grid source becomes the settings list itself, not a copy.
                staffAttributes = _settings.CurrentValue.Staff.ADAttributes;
                await attributeGrid.Reload();
            }
            else
            {
                attributeGrid.CancelEditRow(attributeentry);
                await attributeGrid.Reload();
            }
        }
        /// <summary>
        /// attributeAttribute is normally null at this point, because update and cancel clear it.
        /// So every attribute name already used by a row is removed from the choices for the new
        /// row.
        /// </summary>
        private async Task InsertAttributeRow()
        {
            var updatedAttributeTypes = _adutilities.GetAttributeList();

            foreach (var existingtype in staffAttributes)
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
        /// <summary>
        /// Appends the committed new attribute to settings, then hands the grid a fresh copy that
        /// includes it.
        /// </summary>
        private void OnCreateAttributeRow(AttributeEntry attributeentry)
        {
            _settings.CurrentValue.Staff.ADAttributes.Add(attributeentry);
            staffAttributes = _settings.CurrentValue.Staff.ADAttributes.ToList();
            attributeentryToInsert = null;
        }
        #endregion

        #region group entry

        private string _groupsearchText = string.Empty;
        /// <summary>
        /// Behaves like OUSearchText. CancelGroupEdit clears it through the backing field.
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
        /// <summary>
        /// Clears both group row markers.
        /// </summary>
        private void ResetGroup()
        {
            groupentryToUpdate = null;
            groupentryToInsert = null;
        }
        /// <summary>
        /// Snapshots Type and Dn for Cancel. Unlike the OU and attribute editors, it does not
        /// narrow the choices.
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
        /// Only Dn is checked. Any Type value is accepted, and a whitespace-only Dn passes
        /// IsNullOrEmpty.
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
        /// Restores both fields onto the row. Afterwards only groupDn and the search text are
        /// cleared; groupType keeps the last snapshot.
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
        /// Rows typed Default cannot be deleted and are only taken out of edit mode. Any other row
        /// is removed if settings contains it, otherwise it is treated as an unsaved insert and
        /// cancelled.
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
            else if (_settings.CurrentValue.Staff.ADGroups.Groups.Contains(groupentry))
            {
                _settings.CurrentValue.Staff.ADGroups.Groups.Remove(groupentry);
                staffGroups = _settings.CurrentValue.Staff.ADGroups.Groups;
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
            // New group rows start as Common, so a fresh row never takes the protected Default
            // type unless the user changes it.
            groupentryToInsert = new Data.Settings.UserObject.ADGroup.Group() { Type = GroupType.Common };
            await groupGrid.InsertRow(groupentryToInsert);
        }
        /// <summary>
        /// Appends the committed group to settings and points the grid at the settings list itself.
        /// </summary>
        private void OnCreateGroupRow(Data.Settings.UserObject.ADGroup.Group groupentry)
        {
            _settings.CurrentValue.Staff.ADGroups.Groups.Add(groupentry);
            staffGroups = _settings.CurrentValue.Staff.ADGroups.Groups;
            groupentryToInsert = null;
        }
        #endregion

        #region exception entry
        /// <summary>
        /// Clears both exception row markers.
        /// </summary>
        private void ResetException()
        {
            exceptionToUpdate = null;
            exceptionToInsert = null;
        }

        /// <summary>
        /// Saves the current text so CancelExceptionEdit can restore it if the edit is abandoned.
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
        /// Rejects only null or empty text, so whitespace-only text passes. Duplicate entries are
        /// not checked.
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
        /// Writes the saved text back before leaving edit mode, then clears the snapshot.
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
        /// No exception row is protected. A row found in settings is removed; otherwise it is an
        /// unsaved insert and is only cancelled.
        /// </summary>
        private async Task DeleteExceptionRow(Data.Settings.UserObject.AccountException exception)
        {
            ResetException();
            if (_settings.CurrentValue.Staff.AccountExceptions.Contains(exception))
            {
                _settings.CurrentValue.Staff.AccountExceptions.Remove(exception);
                staffExceptions = _settings.CurrentValue.Staff.AccountExceptions;
                await exceptionGrid.Reload();
            }
            else
            {
                exceptionGrid.CancelEditRow(exception);
                await exceptionGrid.Reload();
            }
        }
        /// <summary>
        /// The blank exception joins settings only when OnCreateExceptionRow runs after the insert
        /// commits.
        /// </summary>
        private async Task InsertExceptionRow()
        {
            exceptionToInsert = new Data.Settings.UserObject.AccountException();
            await exceptionGrid.InsertRow(exceptionToInsert);
        }
        /// <summary>
        /// Appends the committed exception to settings and points the grid at the settings list
        /// itself.
        /// </summary>
        private void OnCreateExceptionRow(Data.Settings.UserObject.AccountException exception)
        {
            _settings.CurrentValue.Staff.AccountExceptions.Add(exception);
            staffExceptions = _settings.CurrentValue.Staff.AccountExceptions;
            exceptionToInsert = null;
        }
        #endregion
    }
}
