/*
 * Maps each setting key to Russian, Ukrainian and English text held in one static table. `Get`
 * picks a single language from `UiText.Language` for display. `SearchTerms` joins all three so a
 * key can be found by words from any of them. Both read the same table by key and never change it,
 * so callers must pass a key that exists there. Adding a string means adding one key with all
 * three texts.
 */
using System.Collections.Generic;

namespace Rentaro.Wpf;

/// <summary>Strings used by the preferences page in each supported language.</summary>
internal static class SettingsStrings
{
    /// <summary>
    /// Tuple order is Ru, Uk, En, and every entry must supply all three. Keys use the default
    /// string comparer, so "Search" would not find "search". The indexer-style initializer
    /// overwrites on a repeated key, so a duplicate silently keeps the later texts instead of
    /// failing. The table is built once, when the class is first used.
    /// </summary>
    private static readonly Dictionary<string, (string Ru, string Uk, string En)> entries = new()
    {
        ["search"] = ("Найти настройку", "Знайти налаштування", "Find a setting"),
        ["noResults"] = ("Ничего не найдено. Попробуйте другое слово.", "Нічого не знайдено. Спробуйте інше слово.", "No settings found. Try another word."),

        ["clean"] = ("Все изменения сохранены", "Усі зміни збережено", "All changes saved"),
        ["dirty"] = ("Есть несохранённые изменения", "Є незбережені зміни", "You have unsaved changes"),
        ["reset"] = ("Сбросить изменения", "Скинути зміни", "Reset changes"),
        ["resetDone"] = ("Изменения сброшены", "Зміни скинуто", "Changes reset"),
        ["saving"] = ("Сохраняем…", "Зберігаємо…", "Saving…"),

        ["closeTitle"] = ("Сохранить настройки?", "Зберегти налаштування?", "Save settings?"),
        ["closeHint"] = ("Изменения ещё не сохранены. Их можно сохранить или отменить.", "Зміни ще не збережено. Їх можна зберегти або скасувати.", "Your changes have not been saved. Save them or discard them."),
        ["saveClose"] = ("Сохранить и закрыть", "Зберегти й закрити", "Save and close"),
        ["continue"] = ("Продолжить настройку", "Продовжити налаштування", "Keep editing"),
        ["discard"] = ("Закрыть без сохранения", "Закрити без збереження", "Discard changes"),

        ["appearance"] = ("Внешний вид", "Зовнішній вигляд", "Appearance"),
        ["density"] = ("Плотность интерфейса", "Щільність інтерфейсу", "Interface density"),
        ["compact"] = ("Компактная", "Компактна", "Compact"),
        ["comfortable"] = ("Свободная", "Вільна", "Comfortable"),
        ["chatText"] = ("Размер текста сообщений", "Розмір тексту повідомлень", "Message text size"),
        ["chatSample"] = ("Так будет выглядеть сообщение в чате.", "Так виглядатиме повідомлення в чаті.", "This is how a chat message will look."),
        ["reduceMotion"] = ("Уменьшить анимацию", "Зменшити анімацію", "Reduce motion"),
        ["motionHint"] = ("Системная настройка Windows также учитывается.", "Системне налаштування Windows також враховується.", "Your Windows motion preference is also respected."),
        ["appearanceHint"] = ("Применится после сохранения. Изображения сохраняют свой масштаб.", "Застосується після збереження. Масштаб зображень не зміниться.", "Applies after saving. Image zoom is unchanged."),

        ["audio"] = ("Звук", "Звук", "Voice & audio"),
        ["hotkeys"] = ("Горячие клавиши", "Гарячі клавіші", "Keyboard shortcuts"),
        ["notifications"] = ("Уведомления", "Сповіщення", "Notifications"),
        ["sounds"] = ("Звуки уведомлений", "Звуки сповіщень", "Notification sounds"),
        ["app"] = ("Приложение", "Застосунок", "Application"),

        ["microphone"] = ("Микрофон", "Мікрофон", "Microphone"),
        ["speakers"] = ("Устройство вывода", "Пристрій виведення", "Output device"),
        ["inputGain"] = ("Громкость микрофона", "Гучність мікрофона", "Microphone volume"),
        ["outputVolume"] = ("Громкость наушников", "Гучність навушників", "Output volume"),
        ["inputMode"] = ("Режим передачи голоса", "Режим передавання голосу", "Voice input mode"),
        ["threshold"] = ("Порог активации голоса", "Поріг активації голосу", "Voice activation threshold"),
        ["noise"] = ("Шумоподавление", "Шумозаглушення", "Noise suppression"),
        ["micTest"] = ("Проверка микрофона", "Перевірка мікрофона", "Microphone test"),
        ["muteShortcut"] = ("Клавиша выключения микрофона", "Клавіша вимкнення мікрофона", "Microphone mute shortcut"),
        ["pushShortcut"] = ("Клавиша для разговора", "Клавіша для розмови", "Push-to-talk key"),
        ["quietHours"] = ("Расписание «Не беспокоить»", "Розклад «Не турбувати»", "Do Not Disturb schedule"),
        ["language"] = ("Язык приложения", "Мова застосунку", "App language"),
        ["startMuted"] = ("Начинать с выключенным микрофоном", "Починати з вимкненим мікрофоном", "Start with microphone muted"),
        ["games"] = ("Определение запущенной игры", "Визначення запущеної гри", "Game detection"),
        ["autostart"] = ("Запуск вместе с Windows", "Запуск разом із Windows", "Launch with Windows"),

        ["noiseOff"] = ("Выключено", "Вимкнено", "Off"),
        ["noiseStandard"] = ("Обычное", "Звичайне", "Standard"),
        ["noiseEnhanced"] = ("Усиленное · DeepFilterNet3", "Посилене · DeepFilterNet3", "Enhanced · DeepFilterNet3"),
        ["noiseHint"] = ("Усиленное лучше убирает сложный шум и требует больше ресурсов.", "Посилене краще прибирає складний шум і потребує більше ресурсів.", "Enhanced handles complex noise better and uses more processing power."),
        ["qualityListening"] = ("Произнесите несколько слов для проверки уровня.", "Промовте кілька слів для перевірки рівня.", "Say a few words to check your level."),
        ["qualityNoSignal"] = ("Не слышно сигнала. Проверьте выбранный микрофон и его выключатель.", "Не чутно сигналу. Перевірте вибраний мікрофон і його вимикач.", "No signal detected. Check the selected microphone and its mute switch."),
        ["qualityQuiet"] = ("Слишком тихо. Приблизьте микрофон или увеличьте его громкость.", "Надто тихо. Наблизьте мікрофон або збільште його гучність.", "Too quiet. Move the microphone closer or increase its volume."),
        ["qualityClipping"] = ("Есть перегрузка. Уменьшите громкость микрофона.", "Є перевантаження. Зменште гучність мікрофона.", "Clipping detected. Reduce the microphone volume."),
        ["qualityGood"] = ("Уровень голоса подходит для разговора.", "Рівень голосу підходить для розмови.", "Your voice level is suitable for a call."),
        ["enhancedPreparing"] = ("Готовим усиленное шумоподавление. Пока работает обычное.", "Готуємо посилене шумозаглушення. Поки працює звичайне.", "Preparing enhanced noise suppression. Standard is active for now."),
        ["enhancedActive"] = ("Работает усиленное шумоподавление DeepFilterNet3.", "Працює посилене шумозаглушення DeepFilterNet3.", "Enhanced DeepFilterNet3 noise suppression is active."),
        ["enhancedUnavailable"] = ("Усиленное шумоподавление недоступно. Работает обычное.", "Посилене шумозаглушення недоступне. Працює звичайне.", "Enhanced noise suppression is unavailable. Standard is active."),
    };

    /// <summary>
    /// Returns the text for the language currently selected in the interface, so the same key shows
    /// different words after a language change without rebuilding anything.
    /// </summary>
    internal static string Get(string key)
    {
        // An unknown key throws KeyNotFoundException and a null key throws ArgumentNullException;
        // there is no fallback text for a missing entry.
        var value = entries[key];
        // The language is read on every call. Only the exact codes "uk" and "en" choose those
        // columns; any other value, including null or "de", falls through to the Russian text. For
        // example, `Get("reset")` with "en" gives "Reset changes", and with "de" gives "Сбросить
        // изменения".
        return UiText.Language switch { "uk" => value.Uk, "en" => value.En, _ => value.Ru };
    }

    /// <summary>All languages are searched, and no language's own alphabet is required to find the setting.</summary>
    internal static string SearchTerms(string key)
    {
        // Fails in the same way as `Get` when the key is missing or null.
        var value = entries[key];
        // Joins the three texts with single spaces in a fixed order, whatever the current
        // language. For example, "search" yields "Найти настройку Знайти налаштування Find a
        // setting", so text typed in any of the three languages appears inside the result.
        return value.Ru + " " + value.Uk + " " + value.En;
    }
}
