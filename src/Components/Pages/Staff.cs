using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Radzen;
using Radzen.Blazor;
using static torveDex.Data.Settings;
using torveDex.Services;
using static torveDex.Data.Settings.UserObject.ADGroup;
using static torveDex.Services.ADUtilities;
using static torveDex.Data.Settings.UserObject;
using Group = torveDex.Data.Settings.UserObject.ADGroup.Group;

namespace torveDex.Components.Pages
{
    [Authorize]
    [Route("/Staff")]
    public partial class Staff : ComponentBase
    {
        /// <summary>
        /// Grid references let the page call back into each grid, such as reloading or editing a
        /// row, once the grid has rendered.
        /// </summary>
        RadzenDataGrid<OUEntry> ouentryGrid;
        RadzenDataGrid<AttributeEntry> attributeGrid;
        RadzenDataGrid<Group> groupGrid;
        RadzenDataGrid<AccountException> exceptionGrid;

        int selectedTabIndex;
    
        /// <summary>
        /// Selected rows are held as lists because the grids bind their selection to a collection,
        /// even when only one row is picked.
        /// </summary>
        IList<OUEntry> selectedOU;
        IList<AttributeEntry> selectedAttribute;
        IList<Group> selectedGroup;
        IList<AccountException> selectedException;

        IEnumerable<OUEntry> staffOUs;
        IEnumerable<AttributeEntry> staffAttributes;
        IEnumerable<Group> staffGroups;
        IEnumerable<AccountException> staffExceptions;

        /// <summary>
        /// Directory lists offered as choices when editing entries.
        /// </summary>
        IEnumerable<DirectoryObject> ouList;
        IEnumerable<AttributeObject> adAttributes;


        /// <summary>
        /// Each grid keeps separate update and insert slots, so a pending new row and a row being
        /// edited are tracked apart.
        /// </summary>
        OUEntry ouentryToUpdate;
        OUEntry ouentryToInsert;
        AttributeEntry attributeentryToUpdate;
        AttributeEntry attributeentryToInsert;
        Group groupentryToUpdate;
        Group groupentryToInsert;
        AccountException exceptionToUpdate;
        AccountException exceptionToInsert;

        string ouentryType;
        string ouentryDn;

        string attributeAttribute;
        string attributeValue;

        GroupType groupType;

        string exceptionException;
    }
}
