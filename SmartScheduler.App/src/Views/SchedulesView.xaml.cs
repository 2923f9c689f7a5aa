/*
 * Code-behind for the schedules grid. On Loaded it fills the view model's add, edit, bulk-edit and
 * copy request callbacks with handlers that open modal windows, and on Unloaded it removes them.
 * Each handler resolves its dialog view model from App.Services, sets the window's owner to the
 * hosting window, and starts loading data from the window's own Loaded event. When a dialog
 * returns true, the grid is force-reloaded, and bulk edit and copy also post a status message with
 * a count. The grid's selection is passed to the view model as highlighted rows.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using SmartScheduler.App.ViewModels;
using SmartScheduler.App.Views;

namespace SmartScheduler.App.Views;

public partial class SchedulesView : UserControl
{
    public SchedulesView()
    {
        InitializeComponent();
        // The callbacks are set on Loaded and removed on Unloaded, so the view model holds them
        // only while this control is shown.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is SchedulesViewModel vm)
        {
            vm.AddRequested = HandleAdd;
            vm.EditRequested = HandleEdit;
            vm.BulkEditRequested = HandleBulkEdit;
            vm.CopyRequested = HandleCopy;
            // SelectionChanged reports only later changes, so rows already selected when the
            // control appears are passed over here; OfType drops any selected item that is not a
            // ScheduleRowViewModel.
            vm.SetHighlightedRows(SchedulesGrid.SelectedItems.OfType<ScheduleRowViewModel>());
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is SchedulesViewModel vm)
        {
            // Each callback is cleared only if it still equals this control's handler (same target
            // and method), so a callback set by another view in the meantime is left alone.
            if (vm.AddRequested == HandleAdd) vm.AddRequested = null;
            if (vm.EditRequested == HandleEdit) vm.EditRequested = null;
            if (vm.BulkEditRequested == HandleBulkEdit) vm.BulkEditRequested = null;
            if (vm.CopyRequested == HandleCopy) vm.CopyRequested = null;
        }
    }

    private void SchedulesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is SchedulesViewModel vm)
            vm.SetHighlightedRows(SchedulesGrid.SelectedItems.OfType<ScheduleRowViewModel>());
    }

    private void HandleAdd()
    {
        var vm = App.Services.GetRequiredService<ScheduleEditorViewModel>();
        // The lambda is passed unstarted, so create-mode data is only loaded once the editor
        // window has been shown.
        ShowEditor(vm, () => vm.LoadForCreateAsync());
    }

    private void HandleEdit(int jobId)
    {
        var vm = App.Services.GetRequiredService<ScheduleEditorViewModel>();
        ShowEditor(vm, () => vm.LoadForEditAsync(jobId));
    }

    private void HandleBulkEdit(IReadOnlyList<int> jobIds)
    {
        var vm = App.Services.GetRequiredService<BulkEditViewModel>();
        var dialog = new BulkEditWindow(vm) { Owner = Window.GetWindow(this) };
        // ShowDialog blocks, so the data loads from the window's Loaded event once the dialog is
        // up. A load error is shown and the dialog closes.
        dialog.Loaded += async (_, _) => await ErrorDetailsDialog.LoadOrCloseAsync(dialog, () => vm.LoadAsync(jobIds));
        // The reload task is discarded, so this handler returns without waiting for it. The count
        // picks the wording: UpdatedCount 1 gives "1 schedule updated.", and 3 gives "3 schedules
        // updated.".
        if (dialog.ShowDialog() == true && DataContext is SchedulesViewModel schedulesVm)
            _ = ReloadAndAnnounceAsync(schedulesVm, vm.UpdatedCount == 1
                ? "1 schedule updated."
                : $"{vm.UpdatedCount} schedules updated.");
    }

    private void HandleCopy(int jobId)
    {
        var vm = App.Services.GetRequiredService<CopyScheduleViewModel>();
        var dialog = new CopyScheduleWindow(vm) { Owner = Window.GetWindow(this) };
        dialog.Loaded += async (_, _) => await ErrorDetailsDialog.LoadOrCloseAsync(dialog, () => vm.LoadAsync(jobId));
        if (dialog.ShowDialog() == true && DataContext is SchedulesViewModel schedulesVm)
            _ = ReloadAndAnnounceAsync(schedulesVm, vm.CreatedCount == 1
                ? "1 schedule copy created."
                : $"{vm.CreatedCount} schedule copies created.");
    }

    /// <summary>
    /// StatusText is set only after ForceReloadAsync completes. If the reload throws, the message
    /// is never set, and the exception stays in the discarded task.
    /// </summary>
    private static async Task ReloadAndAnnounceAsync(SchedulesViewModel schedulesVm, string message)
    {
        await schedulesVm.ForceReloadAsync();
        schedulesVm.StatusText = message;
    }

    private void ShowEditor(ScheduleEditorViewModel vm, Func<Task> loader)
    {
        var dialog = new ScheduleEditorWindow(vm) { Owner = Window.GetWindow(this) };
        dialog.Loaded += async (_, _) => await ErrorDetailsDialog.LoadOrCloseAsync(dialog, loader);
        // Unlike bulk edit and copy, a saved edit or create only reloads and posts no status
        // message.
        if (dialog.ShowDialog() == true && DataContext is SchedulesViewModel schedulesVm)
            _ = schedulesVm.ForceReloadAsync();
    }

    private void SchedulesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Opens the editor for SelectedSchedule, not for the row under the pointer, and does
        // nothing when no row is selected.
        if (DataContext is SchedulesViewModel vm && vm.SelectedSchedule != null)
            HandleEdit(vm.SelectedSchedule.Schedule.JobId);
    }
}
