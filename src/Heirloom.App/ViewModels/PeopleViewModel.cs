/*
 * View models for a list of people and a list of years, each read from the AppServices catalog.
 * PeopleViewModel rebuilds both collections in Reload, at construction and after every add, rename
 * or delete. Opening a person or a year is handed to the MainViewModel passed in. A rename runs in
 * three steps: BeginRename sets Editing and EditName, then CommitRename or CancelRename clears
 * Editing.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Heirloom.Core.Models;
using MessageBox = System.Windows.MessageBox;
namespace Heirloom.App.ViewModels;
public class PersonCardViewModel : ObservableObject
{
    public Person Model { get; }
    public string Name => Model.Name;
    public int ItemCount => Model.ItemCount;
    /// <summary>
    /// Uses the singular only for exactly one: 1 gives "1 item", 0 gives "0 items".
    /// </summary>
    public string CountLabel => Model.ItemCount == 1 ? "1 item" : Model.ItemCount + " items";
    public string Initials
    {
        get
        {
            // RemoveEmptyEntries keeps every part non-empty, so Substring(0, 1) below can't fail.
            // "ada  king lovelace" gives "AL", "cher" gives "C", and a blank name gives "?".
            var parts = Model.Name.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 ? "?"
                : parts.Length == 1 ? parts[0].Substring(0, 1).ToUpperInvariant()
                : (parts[0].Substring(0, 1) + parts[parts.Length - 1].Substring(0, 1)).ToUpperInvariant();
        }
    }
    public PersonCardViewModel(Person m) { Model = m; }
}
public class YearViewModel : ObservableObject
{
    public int Year { get; }
    public int Count { get; }
    public string CountLabel => Count == 1 ? "1 item" : Count + " items";
    public YearViewModel(int year, int count) { Year = year; Count = count; }
}
public partial class PeopleViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Computed, so nothing raises its change notice on its own; Reload raises it by hand.
    /// </summary>
    public bool IsEmpty => People.Count == 0;
    public ObservableCollection<PersonCardViewModel> People { get; } = new();
    public ObservableCollection<YearViewModel> Years { get; } = new();
    [ObservableProperty] private string _newName = "";
    [ObservableProperty] private PersonCardViewModel? _editing;
    [ObservableProperty] private string _editName = "";
    public PeopleViewModel(MainViewModel main) { _main = main; Reload(); }
    /// <summary>
    /// Clears and refills both collections each time rather than patching single entries, so the
    /// view always shows the catalog's current state.
    /// </summary>
    public void Reload()
    {
        People.Clear();
        foreach (var p in AppServices.Catalog.ListPeople())
        {
            People.Add(new PersonCardViewModel(p));
        }
        Years.Clear();
        foreach (var (y, c) in AppServices.Catalog.Years())
        {
            Years.Add(new YearViewModel(y, c));
        }
        OnPropertyChanged(nameof(IsEmpty));
    }
    [RelayCommand] private void Add()
    {
        if (string.IsNullOrWhiteSpace(NewName))
        {
            return;
        }
        // NewName is cleared only after a non-blank name is passed on; blank or whitespace input
        // is ignored and kept.
        AppServices.Catalog.EnsurePerson(NewName);
        NewName = "";
        Reload();
    }
    [RelayCommand] private void Open(PersonCardViewModel p) { _main.ShowPerson(p.Model); }
    [RelayCommand] private void OpenYear(YearViewModel y) { _main.ShowYear(y.Year); }
    [RelayCommand] private void BeginRename(PersonCardViewModel p) { Editing = p; EditName = p.Name; }
    [RelayCommand] private void CommitRename()
    {
        if (Editing is null)
        {
            return;
        }
        // Skips the catalog call when the name is blank or equals the current name once trimmed,
        // but the untrimmed EditName is what gets passed.
        if (!string.IsNullOrWhiteSpace(EditName) && EditName.Trim() != Editing.Name)
        {
            AppServices.Catalog.RenamePerson(Editing.Model.Id, EditName);
        }
        // Editing is cleared and the lists reloaded even when no rename was sent.
        Editing = null;
        Reload();
    }
    /// <summary>
    /// Nothing was changed, so no reload is needed.
    /// </summary>
    [RelayCommand] private void CancelRename() { Editing = null; }
    [RelayCommand] private void Delete(PersonCardViewModel p)
    {
        // Any answer other than Yes, including closing the dialog, leaves the person in place.
        if (MessageBox.Show("Remove " + p.Name + "? Their scans stay in the library; only the tag goes.", "Kindred Ink", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }
        AppServices.Catalog.DeletePerson(p.Model.Id);
        Reload();
    }
}
