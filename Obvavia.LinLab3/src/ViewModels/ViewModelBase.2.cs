/*
 * Common base for the view models, giving them ReactiveUI property-change support.
 */
using ReactiveUI;

namespace Obvavia.LinLab3.ViewModels
{
    public abstract class ViewModelBase : ReactiveObject
    {
        protected ViewModelBase() { }
    }
}
