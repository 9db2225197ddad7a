/*
 * States an edited schedule model can take; Saved is zero, the default.
 */
using System;
using SeldaVio.Renvetec.Recording;
using ReactiveUI;

namespace QuaviZa {
    public enum ModelState {
        Saved = 0,
        Modified,
        Deleted,
        Added,
        Error,
        OutOfSync,
        ScheduleServiceOutOfSync
    }
}
