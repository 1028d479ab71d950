/*
 * Renders an OU editing table for a parent page: an add button above a Radzen data grid of OUEntry
 * rows, with columns for type, distinguished name and row commands. The parent owns the data and
 * passes it in through parameters. Insert, update and delete requests go back out through
 * EventCallbacks, while edit, save and cancel act directly on the grid through the reference
 * captured at render time. Rows whose Type is "Base" get a read-only type and no delete button.
 * The add button stays disabled while OUEntryToInsert or OUEntryToUpdate is set, and EditOURow
 * sets the latter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using static torveDex.Data.Settings;
using static torveDex.Services.ADUtilities;

namespace torveDex.Components.Shared
{
    [Authorize]
    public class OUGrid : ComponentBase
    {
        /// <summary>
        /// Assigned by the reference capture in BuildRenderTree once the grid has rendered.
        /// EditOURow, SaveOURow and CancelOUEdit call into it, so it is null until the first render
        /// has completed.
        /// </summary>
        private RadzenDataGrid<OUEntry> ouentryGrid;

        [Parameter]
        public IEnumerable<OUEntry> OUEntries { get; set; }

        [Parameter]
        public EventCallback<OUEntry> OnInsertOU { get; set; }

        [Parameter]
        public EventCallback<OUEntry> OnUpdateOU { get; set; }

        [Parameter]
        public EventCallback<OUEntry> OnDeleteOU { get; set; }

        [Parameter]
        public IEnumerable<string> OUTypes { get; set; }

        [Parameter]
        public IEnumerable<DirectoryObject> OUList { get; set; }

        [Parameter]
        public string OUSearchText { get; set; }

        /// <summary>
        /// Bound to the grid's Value. The grid's ValueChanged writes a new selection back here, but
        /// the component raises no callback for it, so the parent is not told.
        /// </summary>
        [Parameter]
        public IList<OUEntry> SelectedOU { get; set; }

        /// <summary>
        /// Only read in this component, to disable the add button while an insert is pending.
        /// </summary>
        [Parameter]
        public OUEntry OUEntryToInsert { get; set; }

        /// <summary>
        /// Disables the add button while it is non-null. EditOURow assigns it, and nothing in this
        /// component resets it.
        /// </summary>
        [Parameter]
        public OUEntry OUEntryToUpdate { get; set; }

        /// <summary>
        /// Builds the markup by hand. The sequence numbers are fixed literals per call site so
        /// Blazor's diff can match frames between renders; they must stay constant and must not
        /// depend on data.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder) {
            builder.OpenComponent<RadzenButton>(0);
            builder.AddComponentParameter(1, "ButtonStyle", ButtonStyle.Success);
            builder.AddComponentParameter(2, "Icon", "add_circle_outline");
            builder.AddComponentParameter(3, "class", "rz-mt-4 rz-mb-4");
            builder.AddComponentParameter(4, "Text", "Add OU Entry");
            builder.AddComponentParameter(5, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, InsertOURow));
            // Allows one pending insert or edit at a time. For example, after the edit button is
            // clicked on a row, OUEntryToUpdate is set and this expression becomes true.
            builder.AddComponentParameter(6, "Disabled", OUEntryToInsert != null || OUEntryToUpdate != null);
            builder.CloseComponent();
            builder.AddMarkupContent(7, "\r\n");

            builder.OpenComponent<RadzenDataGrid<OUEntry>>(8);
            builder.AddComponentParameter(9, "Data", OUEntries);
            builder.AddComponentParameter(10, "SelectionMode", DataGridSelectionMode.Single);
            // Multiple edit mode lets several rows be in edit mode at once, and each row has its
            // own save and cancel buttons.
            builder.AddComponentParameter(11, "EditMode", DataGridEditMode.Multiple);
            // Raised after SaveOURow calls UpdateRow on an existing row.
            builder.AddComponentParameter(12, "RowUpdate", EventCallback.Factory.Create<OUEntry>(this, OnUpdateOURow));
            builder.AddComponentParameter(13, "RowCreate", EventCallback.Factory.Create<OUEntry>(this, OnCreateOURow));
            builder.AddComponentParameter(14, "Value", SelectedOU);
            // Keeps the selection local, with no notification to the parent.
            builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<IList<OUEntry>>(this, value => { SelectedOU = value; }));
            builder.AddAttribute(16, "EmptyTemplate", (RenderFragment)(emptyBuilder => {
                emptyBuilder.AddMarkupContent(17, "<p style=\"color: lightgrey; font-size: 24px; text-align: center; margin: 2rem;\">Please add your OUs</p>");
            }));
            builder.AddAttribute(18, "Columns", (RenderFragment)BuildColumns);
            // Sequence 119 follows the highest number used inside the column fragments. Blazor
            // sets this reference after rendering, which is why ouentryGrid can still be null
            // during the first render.
            builder.AddComponentReferenceCapture(119, value => { ouentryGrid = (RadzenDataGrid<OUEntry>)value; });
            builder.CloseComponent();
        }

        private void BuildColumns(RenderTreeBuilder builder) {
            builder.OpenComponent<RadzenDataGridColumn<OUEntry>>(19);
            builder.AddComponentParameter(20, "Property", "Type");
            builder.AddComponentParameter(21, "Title", "OU Type");
            builder.AddComponentParameter(22, "Width", "150px");
            builder.AddComponentParameter(23, "MinWidth", "100px");
            // Used only in edit mode; in view mode the grid shows the Type property directly.
            builder.AddAttribute(24, "EditTemplate", (RenderFragment<OUEntry>)(ouentry => typeBuilder => BuildTypeEditor(typeBuilder, ouentry)));
            builder.CloseComponent();
            builder.AddMarkupContent(40, "\r\n        ");

            builder.OpenComponent<RadzenDataGridColumn<OUEntry>>(41);
            builder.AddComponentParameter(42, "Property", "DN");
            builder.AddComponentParameter(43, "Title", "OU Distinguished Name");
            // In view mode, DNs that are not found in OUList are flagged.
            builder.AddAttribute(44, "Template", (RenderFragment<OUEntry>)(ouentry => dnBuilder => BuildDNView(dnBuilder, ouentry)));
            builder.AddAttribute(49, "EditTemplate", (RenderFragment<OUEntry>)(ouentry => dnBuilder => BuildDNEditor(dnBuilder, ouentry)));
            builder.CloseComponent();
            builder.AddMarkupContent(71, "\r\n        ");

            // The commands column stays pinned to the right edge and cannot be sorted or filtered.
            builder.OpenComponent<RadzenDataGridColumn<OUEntry>>(72);
            builder.AddComponentParameter(73, "Filterable", false);
            builder.AddComponentParameter(74, "Sortable", false);
            builder.AddComponentParameter(75, "TextAlign", TextAlign.Right);
            builder.AddComponentParameter(76, "Frozen", true);
            builder.AddComponentParameter(77, "FrozenPosition", FrozenColumnPosition.Right);
            builder.AddComponentParameter(78, "Width", "150px");
            builder.AddAttribute(79, "Template", (RenderFragment<OUEntry>)(ouentry => commandBuilder => BuildCommands(commandBuilder, ouentry)));
            builder.AddAttribute(96, "EditTemplate", (RenderFragment<OUEntry>)(ouentry => commandBuilder => BuildEditCommands(commandBuilder, ouentry)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Edit-mode cell for Type. Rows that are not "Base" get a dropdown of OUTypes. Its
        /// ValueTemplate is replaced by a text box, so a type can be picked from the list or typed
        /// freely, and both paths write straight into ouentry.Type. "Base" rows fall through to
        /// plain text and cannot change type.
        /// </summary>
        private void BuildTypeEditor(RenderTreeBuilder builder, OUEntry ouentry) {
            if (ouentry.Type != "Base") {
                builder.OpenComponent<RadzenDropDown<string>>(25);
                builder.AddComponentParameter(26, "Data", OUTypes);
                builder.AddComponentParameter(27, "Style", "width: 100%");
                builder.AddComponentParameter(28, "Name", "OUDropDown");
                builder.AddComponentParameter(29, "Value", ouentry.Type);
                builder.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { ouentry.Type = value; }));
                builder.AddComponentParameter(31, "ValueExpression", (Expression<Func<string>>)(() => ouentry.Type));
                builder.AddAttribute(32, "ValueTemplate", (RenderFragment<dynamic>)(context => templateBuilder => {
                    templateBuilder.OpenComponent<RadzenTextBox>(33);
                    templateBuilder.AddComponentParameter(34, "Style", "width:120%;height:120%;margin:-5px");
                    templateBuilder.AddComponentParameter(35, "aria-labelledby", "OUDropDown");
                    templateBuilder.AddComponentParameter(36, "Value", ouentry.Type);
                    templateBuilder.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { ouentry.Type = value; }));
                    templateBuilder.AddComponentParameter(38, "ValueExpression", (Expression<Func<string>>)(() => ouentry.Type));
                    templateBuilder.CloseComponent();
                }));
                builder.CloseComponent();
                return;
            }
            builder.AddContent(39, ouentry.Type);
        }

        /// <summary>
        /// View-mode DN cell. The DN is printed plain when some DirectoryObject in OUList has the
        /// same DN ignoring case, so "OU=Sales" matches "ou=sales". Otherwise, and whenever OUList
        /// is null, it is wrapped in a span coloured with the danger theme variable.
        /// </summary>
        private void BuildDNView(RenderTreeBuilder builder, OUEntry ouentry) {
            if (OUList != null && OUList.Any(x => x.DN.Equals(ouentry.DN, StringComparison.OrdinalIgnoreCase))) {
                builder.AddContent(45, ouentry.DN);
                return;
            }
            builder.OpenElement(46, "span");
            builder.AddAttribute(47, "style", "color: var(--rz-danger-dark)");
            builder.AddContent(48, ouentry.DN);
            builder.CloseElement();
        }

        /// <summary>
        /// Edit-mode DN cell: a filterable dropdown over OUList that shows each object's Name but
        /// stores its DN in ouentry.DN. Matching is a case-insensitive substring test on the typed
        /// search text.
        /// </summary>
        private void BuildDNEditor(RenderTreeBuilder builder, OUEntry ouentry) {
            builder.OpenComponent<RadzenDropDown<string>>(50);
            builder.AddComponentParameter(51, "FilterCaseSensitivity", FilterCaseSensitivity.CaseInsensitive);
            builder.AddComponentParameter(52, "FilterOperator", StringFilterOperator.Contains);
            builder.AddComponentParameter(53, "AllowFiltering", true);
            builder.AddComponentParameter(54, "Data", OUList);
            builder.AddComponentParameter(55, "TextProperty", "Name");
            builder.AddComponentParameter(56, "ValueProperty", "DN");
            // Clearing the dropdown writes the cleared value back through ValueChanged into
            // ouentry.DN.
            builder.AddComponentParameter(57, "AllowClear", true);
            builder.AddComponentParameter(58, "Style", "width: 100%");
            builder.AddComponentParameter(59, "Name", "OUDropDownFiltering");
            builder.AddComponentParameter(60, "SearchText", OUSearchText);
            // Keeps the typed filter text across re-renders. The component has a single
            // OUSearchText, so every row being edited shares the same filter text.
            builder.AddComponentParameter(61, "SearchTextChanged", EventCallback.Factory.Create<string>(this, value => { OUSearchText = value; }));
            builder.AddComponentParameter(62, "Value", ouentry.DN);
            builder.AddComponentParameter(63, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { ouentry.DN = value; }));
            builder.AddComponentParameter(64, "ValueExpression", (Expression<Func<string>>)(() => ouentry.DN));
            // Each list item shows the name in bold followed by its DN in brackets. The context is
            // cast to DirectoryObject, which matches the element type of OUList.
            builder.AddAttribute(65, "Template", (RenderFragment<dynamic>)(context => itemBuilder => {
                itemBuilder.OpenElement(66, "strong");
                itemBuilder.AddContent(67, ((DirectoryObject)context).Name);
                itemBuilder.CloseElement();
                itemBuilder.AddContent(68, "   [" + ((DirectoryObject)context).DN + "]");
            }));
            // Once an item is chosen, the closed dropdown shows the DN rather than the Name.
            builder.AddAttribute(69, "ValueTemplate", (RenderFragment<dynamic>)(context => valueBuilder => {
                valueBuilder.AddContent(70, ((DirectoryObject)context).DN);
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// View-mode commands: an edit button on every row, plus a delete button on rows that are
        /// not "Base".
        /// </summary>
        private void BuildCommands(RenderTreeBuilder builder, OUEntry ouentry) {
            builder.OpenComponent<RadzenButton>(80);
            builder.AddComponentParameter(81, "Icon", "edit");
            builder.AddComponentParameter(82, "ButtonStyle", ButtonStyle.Light);
            builder.AddComponentParameter(83, "Variant", Variant.Flat);
            builder.AddComponentParameter(84, "Size", ButtonSize.Medium);
            builder.AddComponentParameter(85, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => EditOURow(ouentry)));
            // Stops the click from reaching the row, so pressing the button does not also change
            // the grid's selection.
            builder.AddEventStopPropagationAttribute(86, "onclick", true);
            builder.CloseComponent();
            // "Base" entries cannot be deleted from the grid.
            if (ouentry.Type != "Base") {
                builder.OpenComponent<RadzenButton>(87);
                builder.AddComponentParameter(88, "ButtonStyle", ButtonStyle.Danger);
                builder.AddComponentParameter(89, "Icon", "delete");
                builder.AddComponentParameter(90, "Variant", Variant.Flat);
                builder.AddComponentParameter(91, "Shade", Shade.Lighter);
                builder.AddComponentParameter(92, "Size", ButtonSize.Medium);
                builder.AddComponentParameter(93, "class", "rz-my-1 rz-ms-1");
                builder.AddComponentParameter(94, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => DeleteOURow(ouentry)));
                builder.AddEventStopPropagationAttribute(95, "onclick", true);
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Edit-mode commands: save, cancel, and delete for rows that are not "Base".
        /// </summary>
        private void BuildEditCommands(RenderTreeBuilder builder, OUEntry ouentry) {
            builder.OpenComponent<RadzenButton>(97);
            builder.AddComponentParameter(98, "Icon", "check");
            builder.AddComponentParameter(99, "ButtonStyle", ButtonStyle.Success);
            builder.AddComponentParameter(100, "Variant", Variant.Flat);
            builder.AddComponentParameter(101, "Size", ButtonSize.Medium);
            builder.AddComponentParameter(102, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => SaveOURow(ouentry)));
            builder.CloseComponent();
            builder.AddMarkupContent(103, "\r\n                ");
            builder.OpenComponent<RadzenButton>(104);
            builder.AddComponentParameter(105, "Icon", "close");
            builder.AddComponentParameter(106, "ButtonStyle", ButtonStyle.Light);
            builder.AddComponentParameter(107, "Variant", Variant.Flat);
            builder.AddComponentParameter(108, "Size", ButtonSize.Medium);
            builder.AddComponentParameter(109, "class", "rz-my-1 rz-ms-1");
            builder.AddComponentParameter(110, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => CancelOUEdit(ouentry)));
            builder.CloseComponent();
            if (ouentry.Type != "Base") {
                builder.OpenComponent<RadzenButton>(111);
                builder.AddComponentParameter(112, "ButtonStyle", ButtonStyle.Danger);
                builder.AddComponentParameter(113, "Icon", "delete");
                builder.AddComponentParameter(114, "Variant", Variant.Flat);
                builder.AddComponentParameter(115, "Shade", Shade.Lighter);
                builder.AddComponentParameter(116, "Size", ButtonSize.Medium);
                builder.AddComponentParameter(117, "class", "rz-my-1 rz-ms-1");
                builder.AddComponentParameter(118, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => DeleteOURow(ouentry)));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Asks the parent to start an insert and passes null. This component neither creates the
        /// new OUEntry nor calls the grid's insert method, so adding the row is left to the parent.
        /// Nothing happens when no handler is attached.
        /// </summary>
        private void InsertOURow() {
            if (OnInsertOU.HasDelegate) {
                OnInsertOU.InvokeAsync(null);
            }
        }

        /// <summary>
        /// Handles the grid's RowUpdate after SaveOURow commits an edit and passes the edited entry
        /// on to the parent.
        /// </summary>
        private void OnUpdateOURow(OUEntry ouentry) {
            if (OnUpdateOU.HasDelegate) {
                // do your tasks on updation, after row is updated
                OnUpdateOU.InvokeAsync(ouentry);
            }
        }

        /// <summary>
        /// Handles the grid's RowCreate. It forwards the entry through OnUpdateOU, so the parent
        /// receives both new and edited rows on that one callback.
        /// </summary>
        private void OnCreateOURow(OUEntry ouentry) {
            if (OnUpdateOU.HasDelegate) {
                OnUpdateOU.InvokeAsync(ouentry);
            }
        }

        /// <summary>
        /// Marks the row as the one being edited, which disables the add button on the next render,
        /// then switches the row into edit mode.
        /// </summary>
        private void EditOURow(OUEntry ouentry) {
            OUEntryToUpdate = ouentry;
            ouentryGrid.EditRow(ouentry);
        }

        /// <summary>
        /// Commits the row in the grid, which leads the grid to raise RowUpdate or RowCreate; the
        /// parent is notified through those handlers.
        /// </summary>
        private void SaveOURow(OUEntry ouentry) {
            ouentryGrid.UpdateRow(ouentry);
        }

        /// <summary>
        /// Leaves edit mode without notifying the parent. The editors have already written their
        /// values into the entry as they changed.
        /// </summary>
        private void CancelOUEdit(OUEntry ouentry) {
            ouentryGrid.CancelEditRow(ouentry);
        }

        /// <summary>
        /// Forwards the entry to the parent, which is responsible for removing it from OUEntries.
        /// Nothing happens when no handler is attached.
        /// </summary>
        private void DeleteOURow(OUEntry ouentry) {
            if (OnDeleteOU.HasDelegate) {
                OnDeleteOU.InvokeAsync(ouentry);
            }
        }
    }
}
