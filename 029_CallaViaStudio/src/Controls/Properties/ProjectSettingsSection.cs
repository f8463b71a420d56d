/*
 * Project settings sections: presentation and presenter mode.
 */
namespace CallaVia.Studio.Controls.Properties;

enum ProjectSettingsSection
{
    Presentation,
    PresenterMode
}
