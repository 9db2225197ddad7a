/*
 * Pairs a value with a ModelState. A static factory sets both on a new generic EditableModel. The
 * non-generic class is a ReactiveUI reactive object.
 */
using System.Collections.Generic;
using SeldaVio.Renvetec.Recording;

namespace QuaviZa {
    public class EditableModel : ReactiveUI.ReactiveObject {
        /// <summary>
        /// The type argument is inferred from instance, so Model(ModelState.Added, entry) yields an
        /// EditableModel&lt;ScheduleEntry&gt;.
        /// </summary>
        public static EditableModel<InstanceType> Model<InstanceType>(ModelState state, InstanceType instance) {
            return new EditableModel<InstanceType> {
                State = state,
                Instance = instance
            };
        }

        public IEnumerable<EditableModel<SeldaVio.Renvetec.Recording.ScheduleEntry>> ScheduleEntryModels(ModelState state, ICollection<SeldaVio.Renvetec.Recording.ScheduleEntry> scheduleEntries) {
            return new List<EditableModel<SeldaVio.Renvetec.Recording.ScheduleEntry>>();
        }
    }
}
