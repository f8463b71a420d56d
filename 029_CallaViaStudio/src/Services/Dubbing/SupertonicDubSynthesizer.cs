/*
 * Adapts a Supertonic synthesizer to the dubbing synthesizer interface, loading it lazily.
 * PrepareAsync must run first: it checks the model bundle is downloaded and builds the synthesizer
 * once; Synthesize delegates to it, and Release or Dispose frees it and clears the shared session
 * cache.
 */
using CallaVia.Studio.Engine.Tts;
namespace CallaVia.Studio.Services.Dubbing;
public sealed class SupertonicDubSynthesizer(TtsModelStore? store = null, SupertonicModelEntry? entry = null) : IDubSpeechSynthesizer, IDisposable{private readonly TtsModelStore _store=store??new TtsModelStore();private readonly SupertonicModelEntry _entry=entry??TtsModelRegistry.Supertonic3;private SupertonicSynthesizer? _synth;
/// <summary>
/// Before PrepareAsync, reports the configured entry's rate instead of the loaded model's.
/// </summary>
public int SampleRate=>_synth?.SampleRate??_entry.SampleRate;
public async Task PrepareAsync(IProgress<float>? downloadProgress,CancellationToken cancellationToken){if(_synth is not null)return;cancellationToken.ThrowIfCancellationRequested();if(!_store.IsDownloaded(_entry))throw new InvalidOperationException("Установите Supertonic в Настройки → Зависимости → Аудио.");string dir=await Task.FromResult(_store.GetBundleDirectory(_entry)).ConfigureAwait(false);_synth=new SupertonicSynthesizer(dir,totalStep:8);}
public float[] Synthesize(string text,string language,string voice,float speed){if(_synth is null)throw new InvalidOperationException("PrepareAsync должен быть вызван до Synthesize");return _synth.Synthesize(text,language,voice,speed);}
public void Release(){_synth?.Dispose();_synth=null;SupertonicSynthesizer.ClearSessionCache();}
public void Dispose()=>Release();}
