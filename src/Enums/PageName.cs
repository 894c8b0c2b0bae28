/*
 * Navigation keys that IWindowState stores and MainWindow maps to view models.
 */
namespace DravaTix.Desktop.Enums;

public enum PageName
{
    Login,
    Register,
    Server,
    Profile,
    Account,
    Email,
    Settings,
    Routing,
    Language,
    Region,
    APIStatus
}
