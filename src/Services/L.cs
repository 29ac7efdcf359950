/*
 * Turns a string key into interface text in Russian or English. The language is chosen on each
 * lookup from the current UI culture. `T` looks the key up in one fixed table of Russian and
 * English pairs. Its params overload then fills the chosen text's `{n}` placeholders with
 * `string.Format`.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace DesktopGroups.Services
{
    /// <summary>
    /// Everything the interface says, in English and Russian, picked from the Windows language.
    /// An unknown key is shown as the key itself.
    /// </summary>
    public static class L
    {
        /// <summary>
        /// This is read fresh on every call, so a change to `CurrentUICulture` affects the next
        /// lookup. Any Russian culture, such as ru-RU or ru-UA, gives "ru"; every other language
        /// falls back to English.
        /// </summary>
        public static bool IsRussian =>
            CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("ru", System.StringComparison.OrdinalIgnoreCase);

        // Keyed by code rather than by English text, since a phrase's wording will keep changing.
        private static readonly Dictionary<string, (string Ru, string En)> Strings =
            new(System.StringComparer.Ordinal)
            {
                ["app.name"] = ("Группы рабочего стола", "Desktop Groups"),
                ["app.alreadyRunning"] = ("«Группы рабочего стола» уже запущены.", "Desktop Groups is already running."),
                ["app.error"] = ("Произошла ошибка:\n\n{0}", "Something went wrong:\n\n{0}"),
                ["app.exit"] = ("Выйти из приложения", "Quit"),
                ["app.autoStart"] = ("Запускать при входе в Windows", "Start with Windows"),
                ["app.refreshDesktop"] = ("Обновить рабочий стол", "Refresh desktop"),
                ["app.showShellIcons"] = ("Показывать значки Windows", "Show Windows icons"),

                ["item.openGroup"] = ("Открыть группу", "Open group"),
                ["item.open"] = ("Открыть", "Open"),
                ["item.openHere"] = ("Открыть здесь", "Open here"),
                ["item.rename"] = ("Переименовать", "Rename"),
                ["item.extract"] = ("Вынести на рабочий стол", "Move to desktop"),

                ["desktop.view"] = ("Вид", "View"),
                ["desktop.sort"] = ("Сортировка", "Sort by"),
                ["desktop.refresh"] = ("Обновить", "Refresh"),
                ["desktop.newGroup"] = ("Новая группа", "New group"),
                ["desktop.arrange"] = ("Упорядочить значки", "Arrange icons"),
                ["desktop.iconSystem"] = ("Как в Windows", "Match Windows"),
                ["desktop.iconLarge"] = ("Крупные значки", "Large icons"),
                ["desktop.iconMedium"] = ("Обычные значки", "Medium icons"),
                ["desktop.iconSmall"] = ("Мелкие значки", "Small icons"),
                ["desktop.showLabels"] = ("Показывать подписи", "Show labels"),
                ["desktop.singleClick"] = ("Открывать одним кликом", "Open with single click"),
                ["desktop.sortName"] = ("Имя", "Name"),
                ["desktop.sortType"] = ("Тип", "Type"),
                ["desktop.sortSize"] = ("Размер", "Size"),
                ["desktop.sortDate"] = ("Дата изменения", "Date modified"),
                ["desktop.sortDescending"] = ("По убыванию", "Descending"),

                ["menu.showMore"] = ("Показать дополнительные параметры", "Show more options"),
                ["menu.empty"] = ("Пусто", "Empty"),

                ["group.empty"] = ("Группа пуста", "This group is empty"),
                ["group.newName"] = ("Новая группа", "New group"),

                ["bin.name"] = ("Корзина", "Recycle Bin"),
                ["bin.empty"] = ("Корзина пуста", "Recycle Bin is empty"),
                ["bin.emptyAction"] = ("Очистить корзину", "Empty Recycle Bin"),
                ["bin.restore"] = ("Восстановить", "Restore"),
                ["bin.dropHint"] = ("Перетащите сюда, чтобы удалить", "Drop here to delete"),
                ["bin.confirmEmpty"] = ("Очистить корзину?", "Empty the Recycle Bin?"),

                ["error.open"] = ("Не удалось открыть «{0}».\n\n{1}", "Couldn't open \"{0}\".\n\n{1}"),
                ["error.rename"] = ("Не удалось переименовать.\n\n{0}", "Couldn't rename.\n\n{0}"),
                ["error.move"] = ("Не удалось переместить «{0}».\n\n{1}", "Couldn't move \"{0}\".\n\n{1}"),
                ["error.badName"] = ("Имя содержит недопустимые символы.", "The name contains invalid characters."),
                ["error.properties"] = ("Не удалось открыть свойства элемента.", "Couldn't open properties."),
                ["error.folderMissing"] = ("Папка не найдена:\n{0}", "Folder not found:\n{0}"),
            };

        /// <summary>
        /// Calls with no extra arguments bind here rather than to the params overload. A text such
        /// as "app.error" therefore comes back with its `{0}` left as it is.
        /// </summary>
        public static string T(string key)
        {
            // The table compares keys ordinally, so a lookup is case-sensitive: "App.name" finds
            // nothing.
            if (!Strings.TryGetValue(key, out var pair))
            {
                // A missing key is shown as the key text, so it shows up in the interface instead
                // of throwing.
                return key;
            }
            // The Russian or English half of the pair is chosen per call, from the culture check
            // above.
            return IsRussian ? pair.Ru : pair.En;
        }

        /// <summary>
        /// For example, `T("error.open", "a.txt", "Access denied")` in English gives "Couldn't open
        /// \"a.txt\".\n\nAccess denied". For an unknown key, the key itself becomes the format
        /// string. Fewer arguments than the text's placeholders makes `string.Format` throw a
        /// `FormatException`.
        /// </summary>
        public static string T(string key, params object[] args) => string.Format(T(key), args);
    }
}
