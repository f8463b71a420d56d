using System;
using System.Threading.Tasks;

namespace CallaVia.Studio.Recording.Interfaces
{
    /// <summary>
    /// 🏗️ SRP: Простой интерфейс для вывода кадров
    /// Pure Go Channel Pattern: неблокирующий вывод фреймов
    /// </summary>
    public interface IFrameOutput : IDisposable
    {
        /// <summary>
        /// Записать кадр в буфер (неблокирующий)
        /// </summary>
        Task WriteFrameAsync(byte[] frameData);
        
        /// <summary>
        /// Активность вывода
        /// </summary>
        bool IsActive { get; }
        
        /// <summary>
        /// Имя вывода для диагностики
        /// </summary>
        string Name { get; }
        
        /// <summary>
        /// Остановить запись с финализацией. По умолчанию завершается сразу.
        /// </summary>
        System.Threading.Tasks.Task StopAsync() => System.Threading.Tasks.Task.CompletedTask;
    }
}
