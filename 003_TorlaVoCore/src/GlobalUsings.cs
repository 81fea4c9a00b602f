// Core files name padstack types through their namespace (Padstack.PadShape, Padstack.ShapeProps);
// this alias makes that qualifier resolve from any namespace of the part.
global using Padstack = TorlaVo.Core.Model.Padstack;
