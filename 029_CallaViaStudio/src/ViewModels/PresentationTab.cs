using System;

namespace CallaVia.Studio.ViewModels
{
    /// <summary>
    /// Модель для представления вкладки презентации
    /// </summary>
    public class PresentationTab
    {
        /// <summary>
        /// Уникальный идентификатор вкладки
        /// </summary>
        public string Id { get; set; }
        
        /// <summary>
        /// Путь к файлу презентации
        /// </summary>
        public string FilePath { get; set; }
        
        /// <summary>
        /// Заголовок вкладки
        /// </summary>
        public string Title { get; set; }
        
        /// <summary>
        /// Флаг активности вкладки
        /// </summary>
        public bool IsActive { get; set; }
        
        /// <summary>
        /// Конструктор
        /// </summary>
        public PresentationTab()
        {
            // Each tab gets a fresh GUID, so two tabs for the same file still have distinct Ids.
            Id = Guid.NewGuid().ToString();
            Title = "Новая презентация";
        }
        
        /// <summary>
        /// Конструктор с параметрами
        /// </summary>
        public PresentationTab(string filePath, string title)
        {
            Id = Guid.NewGuid().ToString();
            FilePath = filePath;
            Title = title;
        }
    }
}
