using CommunityToolkit.Mvvm.ComponentModel;

namespace Money_Calendar.ViewModels;

/// <summary>
/// Base of the settings cards that copy stored values into their properties. While Seed runs,
/// IsSeeding is set, so the change handlers do not write the values straight back.
/// </summary>
public abstract partial class SettingsSectionViewModel : ObservableObject
{
    protected bool IsSeeding { get; private set; }

    public void Reload()
    {
        IsSeeding = true;
        try { Seed(); }
        finally { IsSeeding = false; }
    }

    protected abstract void Seed();
}
