namespace ConfiguratorBKU3200D.Models
{
    /// <summary>
    /// Информация о типе внешнего входа
    /// </summary>
    internal class ExternalInputTypeInfo: IExternalInputTypeInfo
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
        public ExternalInputTypeInfo()
        {
        }

        /// <summary>
        /// Проверка на равенство экземпляров класса
        /// </summary>
        /// <param name="obj">Проверяемый объект</param>
        public override bool Equals(object obj)
        {
            // Equality rests on Id alone, ignoring Name; null never matches, nor does an output
            // type with the same Id. Id is also the hash code, so keep it unchanged while stored
            // in a set or dictionary.
            return obj is ExternalInputTypeInfo info && info.Id == Id;
        }

        /// <summary>
        /// Хеш-код
        /// </summary>
        public override int GetHashCode() => Id;
    }
}
