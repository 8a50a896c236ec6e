/*
 * Lets the user search and pick a municipio. Each change to the search text, and construction
 * itself, starts a search through the account service; results replace the whole list. A prior
 * selection survives a search only if its Id is still in the new results. Confirm and Close do not
 * act themselves: they only raise events for the host view.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bellalio.Models;
using Bellalio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace Bellalio.ViewModels;

public partial class MunicipioSelectionViewModel : ObservableObject
{
    private readonly IAccountService _accountService;

    [ObservableProperty]
    private MunicipioData? _selectedMunicipio;

    [ObservableProperty]
    private bool _hasSelectedMunicipio;

    public event EventHandler? CloseRequested;
    public event EventHandler<MunicipioData>? MunicipioSelected;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<MunicipioData> _municipios = new();

    public MunicipioSelectionViewModel(IAccountService accountService)
    {
        _accountService = accountService;
        // Starts the first search without awaiting it. SearchAsync catches its own exceptions, so
        // a failed load only logs a warning.
        _ = SearchAsync();
    }

    partial void OnSearchTextChanged(string value)
    {
        _ = SearchAsync();
    }

    partial void OnSelectedMunicipioChanged(MunicipioData? value)
    {
        HasSelectedMunicipio = value != null;
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        try
        {
            // The service is asked for at most 100 matches for the current text.
            var result = await _accountService.GetMunicipiosAsync(SearchText, 100, CancellationToken.None);
            // The selection is captured before the list is replaced, because the old instance will
            // not be in the new collection.
            var previous = SelectedMunicipio;
            Municipios = new ObservableCollection<MunicipioData>(result);
            if (previous != null)
            {
                // The selection is matched by Id, not by reference. If the Id is absent, the
                // selection becomes null, and OnSelectedMunicipioChanged then clears
                // HasSelectedMunicipio.
                SelectedMunicipio = result.FirstOrDefault(m => m.Id == previous.Id);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Erro ao pesquisar municípios");
        }
    }

    [RelayCommand]
    private void Confirm()
    {
        // With nothing selected, confirming does nothing and raises no event.
        if (SelectedMunicipio != null)
        {
            MunicipioSelected?.Invoke(this, SelectedMunicipio);
        }
    }

    [RelayCommand]
    private void Close()
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
