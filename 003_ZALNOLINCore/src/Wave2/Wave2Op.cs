/*
 * Declares a timed valve operation of a given kind, in seconds.
 */
namespace ZALNOLIN.Core.Wave2;

public readonly record struct Wave2Op(double Seconds, int Valve, Wave2OpKind Kind);
