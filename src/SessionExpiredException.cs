/*
 * InvalidOperationException subtype with a fixed message asking the user to sign in again.
 */
using System;
internal sealed class SessionExpiredException : InvalidOperationException {
    public SessionExpiredException() : base("Сеанс завершился. Войдите в планер снова.") { }
}
