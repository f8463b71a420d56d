namespace CallaVia.Studio.Engine.Subtitles.GigaAm;

public enum GigaAmModelType
{
    /// <summary>v3 CTC end-to-end (salute-developers/GigaAM, 220M params).</summary>
    V3EndToEndCtc
}
