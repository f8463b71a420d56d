using Avalonia.Controls;

namespace CallaVia.Studio.Controls;

/// <summary>Base of user controls that reach the application's services themselves.</summary>
public abstract class ServiceUserControl : UserControl
{
}
