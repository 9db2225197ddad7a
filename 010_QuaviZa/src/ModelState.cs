using System;
using SeldaVio.Renvetec.Recording;
using ReactiveUI;

namespace QuaviZa {
    /// <summary>
    /// Saved is zero, so an unset ModelState field reads as Saved.
    /// </summary>
    public enum ModelState {
        Saved = 0,
        Modified,
        Deleted,
        Added,
        Error,
        OutOfSync,
        ScheduleServiceOutOfSync
    }

    public class EditableModel<InstanceType> : EditableModel {
        ModelState _state = ModelState.Saved;
        public ModelState State {
            get => _state;
            set => this.RaiseAndSetIfChanged(ref _state, value);
        }

        InstanceType _instance;
        public InstanceType Instance {
            get => _instance;
            set => this.RaiseAndSetIfChanged(ref _instance, value);
        }

        /// <summary>
        /// The result's State comes from the selector, not from this model's State.
        /// </summary>
        public EditableModel<ResultType> Select<ResultType>(Func<InstanceType, EditableModel<ResultType>> selector) {
            return selector(Instance);
        }
    } 
}
