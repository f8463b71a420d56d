using CallaVia.Studio.Audio.Interfaces;

namespace CallaVia.Studio.Engine.Output;
