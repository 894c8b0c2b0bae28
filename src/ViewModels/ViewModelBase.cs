/*
 * Shared ReactiveObject base that gives view models property-change notification.
 */
using ReactiveUI;

namespace DravaTix.Desktop.ViewModels;

public class ViewModelBase : ReactiveObject;
