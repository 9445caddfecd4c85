/*
 * Immutable record pairing a notice's text with its display and shutdown flags.
 */
namespace GalveRel.Client.Services;

public sealed record ShutdownNotice(string Text, bool Large, bool FirstWarning, bool RequestShutdown);
