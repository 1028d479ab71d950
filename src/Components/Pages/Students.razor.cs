/*
 * Holds the state for an authorized Students page as one side of a partial class. For each of four
 * entry kinds (OU, attribute, group and account exception) it keeps a Radzen grid, a selected-row
 * list, a backing sequence, a pending insert and a pending update.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Radzen;
using Radzen.Blazor;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using static torveDex.Data.Settings;
using static torveDex.Data.Settings.UserObject;
using static torveDex.Data.Settings.UserObject.ADGroup;
using torveDex.Services;
using static torveDex.Services.ADUtilities;
using Group = torveDex.Data.Settings.UserObject.ADGroup.Group;

namespace torveDex.Components.Pages
{
    [Authorize]
    [Route("/Students")]
    public partial class Students : ComponentBase
    {
        private int selectedTabIndex = 0;

        RadzenDataGrid<OUEntry> ouentryGrid;
        RadzenDataGrid<AttributeEntry> attributeGrid;
        RadzenDataGrid<Group> groupGrid;
        RadzenDataGrid<AccountException> exceptionGrid;

        /// <summary>
        /// Selected rows per grid; these have no initializer, so they stay null until assigned.
        /// </summary>
        IList<OUEntry> selectedOU;
        IList<AttributeEntry> selectedAttribute;
        IList<Group> selectedGroup;
        IList<AccountException> selectedException;

        /// <summary>
        /// The student lists start empty rather than null, so nothing binds to null before
        /// OnInitialized points them at the settings.
        /// </summary>
        IEnumerable<OUEntry> studentOUs = [];
        IEnumerable<AttributeEntry> studentAttributes = [];
        IEnumerable<Group> studentGroups = [];
        IEnumerable<AccountException> studentExceptions = [];

        /// <summary>
        /// Unlike the student lists, these lookup sequences have no initializer and stay null until
        /// assigned.
        /// </summary>
        IEnumerable<DirectoryObject> ouList;
        IEnumerable<AttributeObject> adAttributes;

        // OU Entry to Update.
        OUEntry ouentryToUpdate;
        /// <summary>
        /// Insert and update entries come in one pair per entry kind.
        /// </summary>
        OUEntry ouentryToInsert;
        AttributeEntry attributeentryToUpdate;
        AttributeEntry attributeentryToInsert;
        Group groupentryToUpdate;
        Group groupentryToInsert;
        AccountException exceptionToUpdate;
        AccountException exceptionToInsert;
        /// <summary>
        /// Loose field values kept apart from the entry objects above.
        /// </summary>
        string ouentryType;
        string ouentryDn;
        string attributeAttribute;
        string attributeValue;
        string exceptionException;

        GroupType groupType;
        string groupDn;


        /// <summary>
        /// Both group directory fields start null.
        /// </summary>
        DirectoryObject _groupdirectoryobject;
        IEnumerable<DirectoryObject> _groupdirectoryobjects;
    }
}
