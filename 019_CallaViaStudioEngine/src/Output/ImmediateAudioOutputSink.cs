namespace CallaVia.Studio.Engine.Output;
