using SeldaVio;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Threading.Tasks;

namespace QuaviZa
{
   /// <summary>
   /// Schedule Provider Interface definition
   /// </summary>
   public interface IScheduleProvider
   {
      /// <summary>
      /// Gets the items
      /// </summary>
      Task<Schedule[]> GetAsync();

      /// <summary>
      /// Gets the items async
      /// </summary>
      Task<Schedule[]> GetAsync(IScheduler scheduler);

      /// <summary>
      /// Saves a single schedule
      /// </summary>
      Task<ITaskReport<Unit>> SaveAsync(ScheduleModel schedule);

      /// <summary>
      /// Saves a single async on a scheduler
      /// </summary>
      Task<ITaskReport<Unit>> SaveAsync(ScheduleModel schedule, IScheduler scheduler);

      /// <summary>
      /// Save/update schedules
      /// </summary>
      Task<ITaskReport<Unit>> SaveAsync(IEnumerable<ScheduleModel> schedule);

      /// <summary>
      /// Saves async on a schduler
      /// </summary>
      Task<ITaskReport<Unit>> SaveAsync(IEnumerable<ScheduleModel> schedule, IScheduler scheduler);

      /// <summary>
      /// Deletes a single schedule
      /// </summary>
      Task<ITaskReport<Unit>> DeleteAsync(Schedule schedule);

      /// <summary>
      /// Deletes a single schedule on a scheduler
      /// </summary>
      Task<ITaskReport<Unit>> DeleteAsync(Schedule schedule, IScheduler scheduler);
   }

   /// <summary>
   /// Report of the task
   /// </summary>
   public interface ITaskReport<T>
   {
      /// <summary>
      /// Gets a value indicating if the task completed successfully
      /// </summary>
      bool IsSuccessful { get; }

      /// <summary>
      /// Gets the message associated with the task
      /// </summary>
      string[] Log { get; }

      /// <summary>
      /// Gets the result of the task
      /// </summary>
      T Result { get; }
   }
}
