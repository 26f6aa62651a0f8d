namespace VideoUploader
{
    /// <summary>
    /// Этапы загрузки файлов
    /// </summary>
    public enum ActionTypes
    {
        /// <summary>
        /// Отсутствует действие
        /// </summary>
        None,
        /// <summary>
        /// Бездействие
        /// </summary>
        Idle,
        /// <summary>
        /// Инициализация в Rtmis
        /// </summary>
        Init,
        /// <summary>
        /// Загрузка (выгрузка) файлов
        /// </summary>
        Upload,
        /// <summary>
        /// Проверка готовности файлов
        /// </summary>
        Checking,
        /// <summary>
        /// Завершение загрузки (выгрузки)
        /// </summary>
        Completing,
        /// <summary>
        /// Выгрузка завершена.
        /// </summary>
        Done,
        /// <summary>
        /// Ошибка выгрузки
        /// </summary>
        Error
    }
}
