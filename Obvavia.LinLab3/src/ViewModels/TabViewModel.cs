/*
 * Pairs a view model with the header text and visibility of the tab that shows it, plus a Guid
 * created for each instance. Header and Show are either fixed at construction or pulled from
 * optional delegates. RefreshHeader and RefreshShow must be called again to pick up new values
 * from those delegates.
 */
using System;
using System.ComponentModel;
using ReactiveUI;

namespace Obvavia.LinLab3.ViewModels;

public class TabViewModel<T> : ViewModelBase, INotifyPropertyChanged
{
    #region Fields
    private string _Header;

    private Func<string>? _GetHeader;
    private bool _Show;
    private Func<bool>? _GetShow;
    private Guid _Id;

    #endregion Fields

    #region Constructors

    public TabViewModel()//for avalonia designer
    {
        _Header = "";
        _Show = true;
        _Id = Guid.NewGuid();
    }

    public TabViewModel(string header, T viewModel) : this()
    {
        _Header = header;
        ViewModel = viewModel;
    }

    public TabViewModel(Func<string> getHeader, T viewModel) : this()
    {
        ViewModel = viewModel;
        _GetHeader = getHeader;
        RefreshHeader();
    }

    /// <summary>
    /// Chains through the header constructor and then the parameterless one, so the defaults are
    /// set first and each delegate is then read once.
    /// </summary>
    public TabViewModel(Func<bool> getShow, Func<string> getHeader, T viewModel) : this(getHeader, viewModel)
    {
        _GetShow = getShow;
        RefreshShow();
    }
    #endregion Constructors

    #region Properties

    public string Header { get => _Header; set => this.RaiseAndSetIfChanged(ref _Header, value); }
    public bool Show { get => _Show; set => this.RaiseAndSetIfChanged(ref _Show, value); }

    public Guid Id => _Id;

    public T ViewModel { get; set; }

    #endregion Properties



    #region Methods
    /// <summary>
    /// Does nothing without a delegate, so a header passed in as text is never overwritten.
    /// </summary>
    public void RefreshHeader()
    {
        if (_GetHeader != null) Header = _GetHeader();
    }
    public void RefreshShow()
    {
        if (_GetShow != null)
        {
            Show = _GetShow();
            Serilog.Log.Information("Tab: {Header}, RefreshShow: {0}", Header, Show);
        }
    }

    #endregion Methods

}
