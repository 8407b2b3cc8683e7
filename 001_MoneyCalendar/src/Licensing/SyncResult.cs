using System.Collections.Generic;

namespace Money_Calendar.Licensing
{
    /// <summary>
    /// Результат синхронизации.
    /// </summary>
    public class SyncResult
    {
        /// <summary>
        /// Состояние синхронизации.
        /// </summary>
        public enum SyncStatus
        {
            /// <summary>
            /// Ожидание.
            /// </summary>
            Pending,

            /// <summary>
            /// Выполняется.
            /// </summary>
            Running,

            /// <summary>
            /// Успешно.
            /// </summary>
            Succeeded,

            /// <summary>
            /// Неизвестно.
            /// </summary>
            Unknown,

            /// <summary>
            /// Завершено.
            /// </summary>
            Completed,

            /// <summary>
            /// Ошибка.
            /// </summary>
            Failed
        }

        /// <summary>
        /// Завершена ли синхронизация.
        /// </summary>
        public bool IsCompleted { get; set; }

        /// <summary>
        /// Состояние.
        /// </summary>
        public SyncStatus Status { get; set; }

        /// <summary>
        /// Создание результата с указанным состоянием.
        /// </summary>
        public static SyncResult Create(SyncStatus status, List<DeviceSession> sessions = null)
        {
            // IsCompleted is always false here, even for Succeeded, Completed or Failed; only
            // Finished sets it. A null sessions argument becomes an empty list, so Sessions is
            // never null. A passed list is stored by reference, not copied.
            return new SyncResult
            {
                IsCompleted = false,
                Status = status,
                Sessions = sessions ?? new()
            };
        }

        /// <summary>
        /// Завершённый результат.
        /// </summary>
        public static SyncResult Finished()
        {
            // Status is Completed rather than Succeeded. Sessions keeps its empty-list
            // initializer.
            return new SyncResult
            {
                IsCompleted = true,
                Status = SyncStatus.Completed
            };
        }

        /// <summary>
        /// Список сеансов устройств.
        /// </summary>
        public List<DeviceSession> Sessions { get; set; } = new List<DeviceSession>();
    }
}
