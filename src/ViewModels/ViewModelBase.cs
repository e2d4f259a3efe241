/*
 * Common base for view-models, giving them ObservableObject's property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LauncherApp.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
