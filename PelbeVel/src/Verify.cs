/*
 * The check the multi-source editor's moved layout code makes before it opens the border colour
 * dialog: the licence must be activated. It only asks VuLicense and changes nothing.
 */
namespace PelbeVel;

public static class Verify
{
    public static bool Authenticated() => VuLicense.IsActivated;
}
