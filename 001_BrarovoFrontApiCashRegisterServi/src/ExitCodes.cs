namespace Brarovo.Front.Api.CashRegisterServiceApp
{
    /// <summary>
    /// Main can also return an exception's HResult, which is not listed here.
    /// </summary>
    public static class ExitCodes
    {
        /// <summary>
        /// Успешное завершение
        /// </summary>
        public const int Success = 0;

        /// <summary>
        /// Ошибка при парсинге командной строки
        /// </summary>
        public const int CantParseCmdArgs = -1;

        /// <summary>
        /// Параметры для изменения конфигурационного файла не заданы
        /// </summary>
        public const int ModifyFileArgsIsNotConfigured = -2;

        /// <summary>
        /// Не удалось изменить состояние сервиса
        /// </summary>
        public const int ServiceChangeStateFailed = -3;
    }
}
