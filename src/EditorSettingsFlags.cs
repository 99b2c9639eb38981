/*
 * Combinable bit flags for editor settings, where AllowDebugging is 2 and Development is 4.
 */
using System;

namespace AlreTro
{
    [Flags]
    public enum EditorSettingsFlags
    {
        None = 0,
        AllowDebugging = (1 << 1),
        Development = (1 << 2),
    }
}
