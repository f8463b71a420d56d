/*
 * Abstracts WASAPI endpoint queries: active endpoints per data flow, and the default endpoint
 * identifier per role.
 */
using System.Collections.Generic;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace CallaVia.Studio.Audio.Windows;

internal interface IWasapiEndpointCatalog
{
    IReadOnlyList<WasapiEndpointDescriptor> EnumerateActive(DataFlow flow);
    string GetDefaultEndpointId(DataFlow flow, Role role);
}
