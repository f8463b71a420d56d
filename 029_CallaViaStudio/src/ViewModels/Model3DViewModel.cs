using Avalonia.Media;
using System;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// ViewModel для 3D-элемента, отображающего поверхность z = f(x,y).
/// </summary>
public class Model3DViewModel : ElementViewModelBase
{
    private string _functionExpression = "sin(x) * cos(y)";
    private int _gridResolution = 50;
    private double _gridWorldSize = 1.5;
    private Color _meshColor = Colors.CornflowerBlue;
    private Color _backgroundColor = Avalonia.Media.Color.Parse("#1B1D21");

    public Model3DViewModel(IPlatformCompatibilityService? compatibilityService = null)
        : base(compatibilityService)
    {
    }

    /// <inheritdoc />
    public override bool IsSupported =>
        CompatibilityService?.IsInkToolSupported(InkTool.Model3D) ?? true;

    /// <summary>
    /// Математическое выражение z = f(x, y), например "sin(x) * cos(y)" или "x^2 - y^2".
    /// </summary>
    public string FunctionExpression
    {
        get => _functionExpression;
        set => SetProperty(ref _functionExpression, value);
    }

    /// <summary>
    /// Разрешение сетки по X и Y.
    /// </summary>
    public int GridResolution
    {
        get => _gridResolution;
        // Resolution is kept in 8..100 vertices per axis, which bounds the mesh to at most 100 x
        // 100 = 10,000 points.
        set => SetProperty(ref _gridResolution, Math.Clamp(value, 8, 100));
    }

    /// <summary>
    /// Размер мировой сцены по осям X и Y.
    /// </summary>
    public double GridWorldSize
    {
        get => _gridWorldSize;
        // The surface extent is kept between 0.5 and 20 world units along X and Y.
        set => SetProperty(ref _gridWorldSize, Math.Clamp(value, 0.5, 20.0));
    }

    /// <summary>
    /// Цвет поверхности сетки.
    /// </summary>
    public Color MeshColor
    {
        get => _meshColor;
        set => SetProperty(ref _meshColor, value);
    }

    /// <summary>
    /// Цвет фона 3D-сцены.
    /// </summary>
    public Color BackgroundColor
    {
        get => _backgroundColor;
        set => SetProperty(ref _backgroundColor, value);
    }
}
