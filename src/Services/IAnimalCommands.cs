using Catomania.Models;

namespace Catomania.Services;

/// <summary>The commands both the context menu and the tray menu offer.</summary>
public interface IAnimalCommands
{
    void TogglePause();

    void SetSpeed(AnimalSpeed speed);

    void SetFur(CatColorScheme colorScheme);

    void SetSize(AnimalSize size);

    void ToggleAlwaysOnTop();

    void Recenter();

    Task CheckForUpdatesAsync();

    void Quit();
}
