namespace ConfiguratorBKU3200D.Models
{
    /// <summary>
    /// Информация о типе внешнего выхода
    /// </summary>
    internal class ExternalOuputTypeInfo: IExternalOuputTypeInfo
    {
        /// <summary>
        /// Уникальный идентификатор
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Имя 
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Конструктор по умолчанию
        /// </summary>
        public ExternalOuputTypeInfo()
        {
        }

        /// <summary>
        /// Проверка на равенство экземпляров класса
        /// </summary>
        /// <param name="obj">Проверяемый объект</param>
        public override bool Equals(object obj)
        {
            // Equality rests on Id alone, ignoring Name; null never matches, nor does an input
            // type with the same Id. Id is also the hash code, so keep it unchanged while stored
            // in a set or dictionary.
            return obj is ExternalOuputTypeInfo info && info.Id == Id;
        }

        /// <summary>
        /// Хеш-код
        /// </summary>
        public override int GetHashCode() => Id;
    }
}
