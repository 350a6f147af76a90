/*
 * Defines three native control values, numbered zero to two.
 */
namespace FentaVel.Cua.Protocol;

public enum NativeControl { Close = 0, Cancel = 1, CompletedCancel = 2 }
