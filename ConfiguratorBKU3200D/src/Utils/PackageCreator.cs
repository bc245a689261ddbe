using System;
using System.Collections.Generic;
using System.IO;

namespace ConfiguratorBKU3200D.Utils
{
    /// <summary>
    /// Единица для обработки
    /// </summary>
    class Part
    {
        /// <summary>
        /// Header is at least 4 bytes: byte 2 is overwritten with the segment length and bit 7 of
        /// byte 3 marks a table reset.
        /// </summary>
        public byte[] Header;
        public byte[] Data;
        /// <summary>
        /// Bytes of Data already packed; a part may be split over several packages.
        /// </summary>
        public int Processed;
    }

    class PackageCreator
    {
        private readonly IList<Part> storage = new List<Part>();

        /// <summary>
        /// Добавление данных 
        /// </summary>
        /// <param name="header">Заголовок блока (от 4 до 128 байт)</param>
        /// <param name="data">Данные для передачи</param>
        public virtual void AddData(byte[] header, byte[] data)
        {
            // Data is not checked, so a null Data fails later in CreatePackages.
            if (header == null || header.Length < 4)
                throw new IOException("Invalid header");

            storage.Add(new Part { Header = header, Data = data, Processed = 0 });
        }

        /// <summary>
        /// Очистка состояний и данных
        /// </summary>
        public void ClearData()
        {
            storage.Clear();
        }

        /// <summary>
        /// Создание пакетов
        /// </summary>
        /// <param name="packageSize">Максимальный размер каждого пакета (даже если отдельных сегментов меньше</param>
        /// <param name="delimeter">Сколько оставляем после каждого сегмента (для выравнивания)</param>
        /// <returns>Список пакетов</returns>
        public virtual IList<ushort[]> CreatePackages(uint packageSize, uint delimeter, bool resetTable)
        {
            if (delimeter >= packageSize)
                throw new IOException("Delimeter cannot be greater than package size");

            IList<ushort[]> packages = new List<ushort[]>();

            using (MemoryStream stream = new MemoryStream())
            {
                int pos = 0;
                while (pos < storage.Count)
                {
                    Part part = storage[pos];

                    // A header plus one delimiter must fit in an empty package, or the part could
                    // never be placed. With no delimiter a part is never split, so it must fit whole.
                    if (part.Header.Length + delimeter >= packageSize || delimeter == 0 && part.Header.Length + part.Data.Length > packageSize)
                        throw new IOException("Invalid data size or very small packageSize");

                    // Space left in bytes; packageSize is in bytes even though each package
                    // becomes ushorts.
                    long sizeLeft = packageSize - stream.Length;

                    // если весь остаток влезает - упаковываем весь остаток
                    if (sizeLeft >= part.Header.Length + (part.Data.Length - part.Processed))
                    {
                        // записываем заголовок
                        byte[] info = MakeInfoHeader(
                            part.Header,
                            (byte)(part.Header.Length - 4 + (part.Data.Length - part.Processed)),
                            ref resetTable);
                        stream.Write(info, 0, info.Length);

                        // записываем данные
                        stream.Write(part.Data, part.Processed, part.Data.Length - part.Processed);
                        part.Processed += (part.Data.Length - part.Processed);
                    }
                    else
                    {
                        // если после записи заголовка и данных еще третья разделительная область влазит - запишем заголовок и кусочек
                        if (delimeter != 0 && sizeLeft > part.Header.Length + delimeter)
                        {
                            // Only whole multiples of delimiter go into a partial segment; 50
                            // bytes left, a 4-byte header and delimiter 8 give 46/8 = 5, so 40
                            // data bytes.
                            long count = (sizeLeft - part.Header.Length) / delimeter;

                            byte[] info = MakeInfoHeader(
                                part.Header,
                                (byte)(part.Header.Length - 4 + (count * delimeter)),
                                ref resetTable);
                            stream.Write(info, 0, info.Length);
                            stream.Write(part.Data, part.Processed, (int)(count * delimeter));
                            part.Processed += (int)(count * delimeter);
                        }

                        //если есть только остаток - добавим остаток в пакет из прошлого шага
                        if (stream.Length > 0) // добиваем остаток + в стрим мог падать третий заголовок вообще без данных
                        {
                            // Padded to an even byte count so it splits into whole 16-bit
                            // registers.
                            if (stream.Length % 2 == 1) // если нечетное кол-во байт -> добавляем 1 байт
                                stream.WriteByte(0);

                            byte[] bin = stream.ToArray();
                            stream.SetLength(0); // удаляем остаток с массива, что привести к элементарному для контроллера виду

                            packages.Add(CommonFunction.ConvertByteArrayToUShortArray(bin));
                        }
                    }

                    if (part.Processed == part.Data.Length)
                        pos++;
                }

                if (stream.Length > 0) // добиваем остаток
                {
                    if (stream.Length % 2 == 1) // если нечетное кол-во байт -> добавляем 1 байт
                        stream.WriteByte(0);

                    byte[] bin = stream.ToArray();
                    stream.SetLength(0); // удаляем остаток с массива, что привести к элементарному для контроллера виду

                    packages.Add(CommonFunction.ConvertByteArrayToUShortArray(bin));
                }
            }

            return packages;
        }

        /// <summary>
        /// Формируем заголовок
        /// </summary>
		/// <param name="header">Заголовок блока (только от 4 до 128 байт)</param>
		/// <param name="dataSize">Размер данных</param>
        /// <returns>Сформированный блок</returns>
        private byte[] MakeInfoHeader(byte[] header, byte dataSize, ref bool resetTable)
        {
            // The header is cloned so each segment edits its own copy and the stored part header
            // stays untouched.
            byte[] res = (byte[])header.Clone();
            res[2] = dataSize;

            // Only the first header written after a call with resetTable true gets the flag,
            // because the ref argument is cleared here.
            if (resetTable)
            {
                res[3] |= 0x80;
                resetTable = false;
            }

            return res;
        }
    }
}
