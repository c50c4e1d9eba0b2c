/*
 * Wraps one stored point for display and editing. Name and category write straight through to the
 * wrapped point and raise a change notification only when the value actually differs. X, Y and Z
 * are read-only and are converted from the point's raw positions on every read. The delete and
 * goto commands do no work themselves: each passes the point's Id to a callback that the owning
 * list supplies. The auto-run and NeedsSaving flags are view state set from outside.
 */
using Obvavia.Motion2;
using Obvavia.Motion8;
using Obvavia.Motion8.Utils;
using ReactiveUI;
using System;
using System.Reactive;

namespace Obvavia.LinLab3.ViewModels;

public class M2StoredPointViewModel : ViewModelBase
{
    private M2StoredPoint _Point;
    private bool _IsAutoRunTarget;
    private bool _IsAutoRunWaitingAt;
    private bool _NeedsSaving;

    /// <summary>
    /// Both callbacks receive the point's Id, not its position in any list, so the owner must map
    /// Id to index itself if it needs one.
    /// </summary>
    private Action<int> _DeleteAction;
    private Action<int> _GotoAction;

    public M2StoredPointViewModel(M2StoredPoint point, Action<int> deleteAction, Action<int> gotoAction)
    {
        _NeedsSaving = false;
        _Point = point;
        _DeleteAction = deleteAction;
        _GotoAction = gotoAction;

        DeleteStoredPointCommand = ReactiveCommand.Create(DeleteStoredPointCommandMethods);
        GotoStoredPointCommand = ReactiveCommand.Create(GotoStoredPointCommandMethods);
    }

    public string Name
    {
        get { return _Point.Name; }
        set
        {
            // The comparison means that writing back an unchanged name raises no notification.
            if (_Point.Name != value)
            {
                _Point.Name = value;
                this.RaisePropertyChanged(nameof(Name));
            }
        }
    }

    public int Id
    {
        get { return _Point.Id; }
    }

    /// <summary>
    /// X, Y and Z raise no change notification of their own, so a changed raw position shows only
    /// when a new view model is read.
    /// </summary>
    public double X
    {
        get { return _Point.PositionX.M8RawToMicrons(); }
    }

    public double Y
    {
        get { return _Point.PositionY.M8RawToMicrons(); }
    }

    public double Z
    {
        get { return _Point.PositionZ.M8RawToMicrons(); }
    }

    public byte CategoryID
    {
        get { return _Point.CategoryId; }
        set
        {
            if (_Point.CategoryId != value)
            {
                _Point.CategoryId = value;
                this.RaisePropertyChanged(nameof(CategoryID));
            }
        }
    }

    public M2StoredPoint Point
    {
        get { return _Point; }
    }

    public bool IsAutoRunTarget
    {
        get => _IsAutoRunTarget;
        set => this.RaiseAndSetIfChanged(ref _IsAutoRunTarget, value);
    }

    public bool IsAutoRunWaitingAt
    {
        get => _IsAutoRunWaitingAt;
        set => this.RaiseAndSetIfChanged(ref _IsAutoRunWaitingAt, value);
    }

    /// <summary>
    /// Nothing in this class sets NeedsSaving, and it starts out false.
    /// </summary>
    public bool NeedsSaving
    {
        get { return _NeedsSaving; }
        set
        {
            if (_NeedsSaving != value)
            {
                _NeedsSaving = value;
                this.RaisePropertyChanged(nameof(NeedsSaving));
            }
        }
    }

    public ReactiveCommand<Unit, Unit> DeleteStoredPointCommand { get; }
    public ReactiveCommand<Unit, Unit> GotoStoredPointCommand { get; }

    /// <summary>
    /// The owner's callback decides what happens with the Id; this class only forwards it.
    /// </summary>
    private void DeleteStoredPointCommandMethods()
    {
        _DeleteAction.Invoke(Id);
    }

    private void GotoStoredPointCommandMethods()
    {
        _GotoAction.Invoke(Id);
    }
}
