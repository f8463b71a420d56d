/*
 * Backs a properties panel for 3D elements defined by an expression in x and y, together with grid
 * resolution, grid size, mesh colour and background colour. Each setter stores its value through
 * SetProperty and, when it changed, copies it to the Model3DViewModel behind every selected
 * element whose control is a Model3DView; the grid values are clamped first.
 * UpdateSelectedModel3DElements refreshes the panel from the selection, and ApplyPreset sends a
 * preset's expression through the normal setter so that it reaches the selection.
 */
using Avalonia.Media;
using System.Collections.Generic;
using System.Linq;
using CallaVia.Studio.Domain.Interfaces;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties
{
    public class Model3DPropertiesViewModel : CommonElementPropertiesViewModel
    {
        /// <summary>
        /// Fixed list of name and expression pairs that ApplyPreset can use; the first expression
        /// matches the default of _functionExpression.
        /// </summary>
        public List<FunctionPreset> FunctionPresets { get; } = new()
        {
            new FunctionPreset("Синусоида",   "sin(x) * cos(y)"),
            new FunctionPreset("Парабола",    "x*x + y*y"),
            new FunctionPreset("Седло",        "x*x - y*y"),
            new FunctionPreset("Гауссиан",     "exp(-(x*x + y*y))"),
            new FunctionPreset("Волна",        "sin(sqrt(x*x + y*y))"),
        };

        public class FunctionPreset
        {
            public string Name { get; }
            public string Expression { get; }
            public FunctionPreset(string name, string expression)
            {
                Name = name;
                Expression = expression;
            }
        }

        private string _functionExpression = "sin(x) * cos(y)";
        public string FunctionExpression
        {
            get => _functionExpression;
            set
            {
                if (SetProperty(ref _functionExpression, value))
                    foreach (var vm in GetSelectedModel3DViewModels())
                        vm.FunctionExpression = value;
            }
        }

        private int _gridResolution = 50;
        public int GridResolution
        {
            get => _gridResolution;
            set
            {
                // Clamped to [8, 100] before comparing; for example 4 becomes 8 and 150 becomes
                // 100.
                value = System.Math.Clamp(value, 8, 100);
                if (SetProperty(ref _gridResolution, value))
                    foreach (var vm in GetSelectedModel3DViewModels())
                        vm.GridResolution = value;
            }
        }

        private double _gridWorldSize = 5.0;
        public double GridWorldSize
        {
            get => _gridWorldSize;
            set
            {
                // Clamped to [0.5, 20.0]; for example 0 becomes 0.5.
                value = System.Math.Clamp(value, 0.5, 20.0);
                if (SetProperty(ref _gridWorldSize, value))
                    foreach (var vm in GetSelectedModel3DViewModels())
                        vm.GridWorldSize = value;
            }
        }

        private Color _meshColor = Colors.CornflowerBlue;
        public Color MeshColor
        {
            get => _meshColor;
            set
            {
                if (SetProperty(ref _meshColor, value))
                    foreach (var vm in GetSelectedModel3DViewModels())
                        vm.MeshColor = value;
            }
        }

        private Color _backgroundColor = Color.Parse("#1B1D21");
        public Color BackgroundColor
        {
            get => _backgroundColor;
            set
            {
                if (SetProperty(ref _backgroundColor, value))
                    foreach (var vm in GetSelectedModel3DViewModels())
                        vm.BackgroundColor = value;
            }
        }

        public void ApplyPreset(FunctionPreset preset)
        {
            // Assigns through the property, so a preset is propagated to the selected models just
            // like a typed expression.
            FunctionExpression = preset.Expression;
        }

        // ── Update from selection ─────────────────────────────────────────────

        public void UpdateSelectedModel3DElements(IEnumerable<ControlElement> elements)
        {
            // The elements are materialized once so they can be both counted and handed to the
            // base class.
            var list = elements.ToList();
            UpdateSelectedElements(list.Cast<ISlideElement>());
            // Values are read back only when exactly one element is selected; with several
            // elements, or none, the panel keeps its previous values.
            if (list.Count == 1)
            {
                var vm = (list[0].GetControl() as Model3DView)?.DataContext as Model3DViewModel;
                if (vm != null)
                {
                    // Writing the fields directly avoids sending the values back through the
                    // setters, and it also skips clamping, so out-of-range values on the model
                    // show as they are.
                    _functionExpression = vm.FunctionExpression;
                    _gridResolution    = vm.GridResolution;
                    _gridWorldSize     = vm.GridWorldSize;
                    _meshColor         = vm.MeshColor;
                    _backgroundColor   = vm.BackgroundColor;
                    OnPropertyChanged(nameof(FunctionExpression));
                    OnPropertyChanged(nameof(GridResolution));
                    OnPropertyChanged(nameof(GridWorldSize));
                    OnPropertyChanged(nameof(MeshColor));
                    OnPropertyChanged(nameof(BackgroundColor));
                }
            }
        }

        /// <summary>
        /// Uses GetControl() and the Model3DView's DataContext, skipping elements whose control or
        /// data context is not of the expected type. The null-forgiving operator only tells the
        /// compiler the result holds no nulls.
        /// </summary>
        private IEnumerable<Model3DViewModel> GetSelectedModel3DViewModels()
            => SelectedElements
                .OfType<ControlElement>()
                .Select(e => e.GetControl() as Model3DView)
                .Where(v => v != null)
                .Select(v => v!.DataContext as Model3DViewModel)
                .Where(vm => vm != null)!;
    }
}
