/*
 * Layer selection replaces, toggles or extends over a range.
 */
namespace CallaVia.Studio.ViewModels.Layers;

public enum LayerSelectionMode { Replace, Toggle, Range }
