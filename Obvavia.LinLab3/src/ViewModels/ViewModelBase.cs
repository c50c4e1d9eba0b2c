/*
 * Common ReactiveUI base that gives view models property change notification.
 */
using ReactiveUI;

namespace Obvavia.LinLab3.ViewModels;

public abstract class ViewModelBase : ReactiveObject
{
    protected ViewModelBase()
    {
    }
}
