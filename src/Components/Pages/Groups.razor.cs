/*
 * Authorized page at /Groups for editing group configurations held in the live settings object. On
 * initialization it shows only groups whose SMS value matches the service's SMS setting. After the
 * first render it loads every OU from the directory utilities and asks for a re-render. Exception
 * edits and group removals change the settings objects in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Options;

using Radzen;
using Radzen.Blazor;

using torveDex.Data;
using torveDex.Services;
using static torveDex.Data.Settings;

namespace torveDex.Components.Pages
{
    [Authorize]
    [Route("/Groups")]
    public partial class Groups : ComponentBase
    {
        [Inject]
        private Radzen.NotificationService NotificationService { get; set; }
        [Inject]
        private DialogService DialogService { get; set; }
        [Inject]
        private ADUtilities _adutilities { get; set; }
        [Inject]
        private ISettingsService _settingsservice { get; set; }
        [Inject]
        private IOptionsMonitor<Settings> _settings { get; set; }
        private string ExceptionText = string.Empty;
        bool allowVirtualization;
        RadzenDataList<GroupObject> dataList;
        IEnumerable<GroupObject> groups;
        private string _ousearchText = string.Empty;
        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            
            // Where is deferred, so each time the list is enumerated it re-reads this Groups list
            // and the current SMS value, and later removals show up.
            groups = _settings.CurrentValue.Groups.Where(x => x.SMS == _settings.CurrentValue.Service.SMS);

        }
        IEnumerable<Services.ADUtilities.DirectoryObject> ouList;
        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender)
            {
                // Runs only on the first render, so the directory is queried once per page
                // instance.
                LoadObjects();
            }
        }
        async Task LoadObjects()
        {
            ouList = _adutilities.GetAllOUs(null);
            // Going through InvokeAsync runs the re-render on the component's dispatcher, so the
            // loaded OU list appears.
            InvokeAsync(() => StateHasChanged());
        }

        public string OUSearchText
        {
            get
            {
                return _ousearchText;
            }
            set
            {
                // Stores the text only when it changes, so setting the same value again does
                // nothing.
                if (_ousearchText != value)
                {
                    _ousearchText = value;
                }
            }
        }

        void ShowNotification(NotificationMessage message)
        {
            NotificationService.Notify(message);
        }
        private void RemoveException(GroupObject group, string exception)
        {
            group.Exceptions.Remove(exception);
        }

        private void AddException(GroupObject group)
        {
            // Null or empty text is ignored; after a successful add the field is cleared so the
            // input resets.
            if (!string.IsNullOrEmpty(ExceptionText))
            {
                group.Exceptions.Add(ExceptionText);
                ExceptionText = string.Empty;
            }
        }
        async void RemoveGroup(GroupObject group)
        {
            var confirm = await DialogService.Confirm("Are you sure?", "Remove Group Configuration", new ConfirmOptions() { OkButtonText = "Yes", CancelButtonText = "Cancel" });
            // Confirm returns a nullable bool, so a dismissed dialog (null) counts as a refusal.
            if (confirm == true)
            {
                // Removes the group from the in-memory settings list, then reloads the data list
                // so it drops from view.
                _settings.CurrentValue.Groups.Remove(group);
                await dataList.Reload();
            }
        }
        async public Task AddGroupDialog()
        {
            await DialogService.OpenAsync<Components.Dialog.AddGroupDialog>("Add Group Configuration", null, new DialogOptions() { Width = "600px", Height = "250px", Resizable = false, Draggable = false });
        }
    }
}
