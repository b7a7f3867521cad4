/*
 * The on/off switch used across the settings windows: a ToggleSwitch that keeps the theme's
 * ToggleSwitch look and shows no on/off text.
 */
using System;
using Avalonia.Controls;

namespace PelbeVel.Controls;

public class CustomToggle : ToggleSwitch
{
    protected override Type StyleKeyOverride => typeof(ToggleSwitch);

    public CustomToggle()
    {
        OnContent = null;
        OffContent = null;
    }
}
