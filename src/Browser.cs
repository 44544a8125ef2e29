/*
 * An installed browser: the name shown on its button and the executable that is started with the
 * link.
 */
namespace BrowserInterceptor;

internal sealed record Browser(string Name, string ExecutablePath);
