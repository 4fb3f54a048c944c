/*
 * Carries a scale and a translation together in one event argument for listeners of transform
 * changes.
 */
using System;
using System.Windows.Media;

namespace UIComponents;

public class TransformEventArgs : EventArgs
{
    public TransformEventArgs(ScaleTransform st, TranslateTransform tt)
    {
        Translation = tt;
        Scale = st;
    }

    public TranslateTransform Translation { get; private set; }

    public ScaleTransform Scale { get; private set; }
}
