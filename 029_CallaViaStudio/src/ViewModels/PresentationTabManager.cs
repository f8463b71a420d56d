using System;
using System.Collections.ObjectModel;
using CallaVia.Studio.Domain.Presentation;

namespace CallaVia.Studio.ViewModels
{
    /// <summary>
    /// Менеджер вкладок презентаций для многопрезентационного режима
    /// </summary>
    public class PresentationTabManager : BaseViewModel
    {
        private PresentationTab activeTab;
        
        /// <summary>
        /// Коллекция всех открытых вкладок
        /// </summary>
        public ObservableCollection<PresentationTab> Tabs { get; } = new();
        
        /// <summary>
        /// Активная вкладка
        /// </summary>
        public PresentationTab ActiveTab 
        { 
            get => activeTab; 
            set 
            {
                // The old value is captured before SetProperty overwrites it, so the event can
                // report both the previous and the new tab.
                var previousTab = activeTab;
                if (SetProperty(ref activeTab, value))
                {
                    // Flags are refreshed before the event fires, so handlers already see IsActive
                    // set on the new tab.
                    UpdateActiveFlags();
                    ActiveTabChanged?.Invoke(this, new TabChangedEventArgs 
                    { 
                        PreviousTab = previousTab, 
                        NewTab = value 
                    });
                }
            }
        }
        
        /// <summary>
        /// Событие изменения активной вкладки
        /// </summary>
        public event EventHandler<TabChangedEventArgs> ActiveTabChanged;
        
        /// <summary>
        /// Добавить новую вкладку
        /// </summary>
        public void AddTab(string filePath, string title, bool suppressActivation = false)
        {
            var tab = new PresentationTab(filePath, title);
            Tabs.Add(tab);

            // With activation suppressed the field is written directly: flags update, but no
            // PropertyChanged and no ActiveTabChanged are raised.
            if (suppressActivation)
            {
                activeTab = tab;
                UpdateActiveFlags();
                return;
            }

            ActiveTab = tab;
        }
        
        /// <summary>
        /// Удалить вкладку
        /// </summary>
        public void RemoveTab(PresentationTab tab)
        {
            if (tab == null) return;
            
            // The index is taken before removal so the neighbour can be chosen from the shortened
            // list.
            var index = Tabs.IndexOf(tab);
            Tabs.Remove(tab);
            
            // Если удалили активную вкладку, переключиться на соседнюю
            if (tab == ActiveTab && Tabs.Count > 0)
            {
                // The tab to the left becomes active; removing the first tab (index 0) selects the
                // new first tab.
                var newIndex = Math.Max(0, index - 1);
                ActiveTab = Tabs[newIndex];
            }
            else if (Tabs.Count == 0)
            {
                ActiveTab = null;
            }
        }
        
        /// <summary>
        /// Активировать вкладку
        /// </summary>
        public void ActivateTab(PresentationTab tab)
        {
            // Tabs not in the collection are ignored, so ActiveTab only ever points to an open tab
            // through this path.
            if (tab != null && Tabs.Contains(tab))
            {
                ActiveTab = tab;
            }
        }
        
        /// <summary>
        /// Обновить флаги активности вкладок
        /// </summary>
        private void UpdateActiveFlags()
        {
            foreach (var tab in Tabs)
            {
                tab.IsActive = tab == ActiveTab;
            }
        }
    }
    
    /// <summary>
    /// Аргументы события смены вкладки
    /// </summary>
    public class TabChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Предыдущая вкладка
        /// </summary>
        public PresentationTab PreviousTab { get; set; }
        
        /// <summary>
        /// Новая вкладка
        /// </summary>
        public PresentationTab NewTab { get; set; }
    }
}
