/*
 * Languages saved in settings; CHS is zero, so it is the default.
 */
namespace ZalvaviaVPNLite.Core.Enums;

public enum LanguageEnum
{
    CHS = 0,
    EN
}
