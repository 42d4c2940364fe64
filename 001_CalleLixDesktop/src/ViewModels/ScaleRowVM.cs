using System.Windows;
using System.Windows.Controls;
using CalleLix.Application;
using CalleLix.Hardware.Scale;

namespace CalleLix.Desktop.ViewModels;

/// <summary>One configured scale, as the list shows it.</summary>
public sealed record ScaleRowVM(ScaleSetup Setup, string State, bool Good, bool Bad)
{
    public string Title  { get { return Setup.Name; } }
    /// <summary>
    /// Uses the stored ModelId when Model or its Title is null, then appends Describe after a
    /// middle dot.
    /// </summary>
    public string Detail { get { return (Setup.Model?.Title ?? Setup.ModelId) + " · " + Setup.Describe; } }
}

/// <summary>One simulator weighing, as a button shows it.</summary>
public sealed record SimButton(SimScaleScenario Scenario, string Label);
