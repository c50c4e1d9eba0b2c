/*
 * Wraps one StoredPoint as a list row for display and editing. Id and AxisFlags pass straight
 * through, and each of the four raw positions is converted with M8RawToMicrons every time it is
 * read. The delete and goto commands do not act here: they hand this point's Id to callbacks
 * supplied by the owner, which works on the device. A CategoryID edit is written into the wrapped
 * StoredPoint and sets NeedsSaving, which the owner reads to decide whether to send the point
 * back. The two AutoRun flags are set only from outside, to mark this row during an automatic run.
 */
using System;
using ReactiveUI;
using Obvavia.Motion8;
using Obvavia.Motion8.Utils;

namespace Obvavia.LinLab3.ViewModels;

public class StoredPointViewModel : ViewModelBase
{
    #region Fields

    private readonly StoredPoint _Point;
    private bool _IsAutoRunTarget;
    private bool _IsAutoRunWaitingAt;
    private bool _NeedsSaving;
    /// <summary>
    /// The owner supplies these callbacks, and they receive this point's Id rather than the row
    /// object.
    /// </summary>
    private Action<uint> _DeleteAction;
    private Action<uint> _GotoAction;
    #endregion

    public StoredPointViewModel(StoredPoint point, Action<uint> deleteAction, Action<uint> gotoAction)
    {
        _NeedsSaving = false;
        _Point = point;
        _DeleteAction = deleteAction;
        _GotoAction = gotoAction;
        DeleteStoredPointCommand = ReactiveCommand.Create(DeleteStoredPointCommandMethods);
        GotoStoredPointCommand = ReactiveCommand.Create(GotoStoredPointCommandMethods);
    }

    #region Properties

    public uint Id => _Point.Id;
    public double Position0 => _Point.Position0.M8RawToMicrons();
    public double Position1 => _Point.Position1.M8RawToMicrons();
    public double Position2 => _Point.Position2.M8RawToMicrons();
    public double Position3 => _Point.Position3.M8RawToMicrons();
    public AxisFlags AxisFlags => _Point.AxisFlags;

    /// <summary>
    /// An unchanged value is ignored. A changed value sets NeedsSaving before it is written, so the
    /// row stays flagged until the owner saves it and clears the flag.
    /// </summary>
    public byte CategoryID { get => _Point.CategoryId; set { if (_Point.CategoryId != value) { NeedsSaving = true; _Point.CategoryId = value; this.RaisePropertyChanged(nameof(CategoryID)); } } }
    public uint OtherFlags => _Point.OtherFlags;
    public String Name { get => _Point.Name; set { if (_Point.Name != value) { _Point.Name = value; this.RaisePropertyChanged(nameof(Name)); } } }
    public StoredPoint Point => _Point;

    public bool IsAutoRunTarget { get => _IsAutoRunTarget; set => this.RaiseAndSetIfChanged(ref _IsAutoRunTarget, value); }
    public bool IsAutoRunWaitingAt { get => _IsAutoRunWaitingAt; set => this.RaiseAndSetIfChanged(ref _IsAutoRunWaitingAt, value); }
    public bool NeedsSaving { get => _NeedsSaving; set { if (_NeedsSaving != value) { _NeedsSaving = value; this.RaisePropertyChanged(nameof(NeedsSaving)); } } }


    #endregion Properties

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> DeleteStoredPointCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> GotoStoredPointCommand { get; }

    private void DeleteStoredPointCommandMethods()
    {
        _DeleteAction.Invoke(this.Id);
    }
    private void GotoStoredPointCommandMethods()
    {
        _GotoAction.Invoke(this.Id);
    }

}
