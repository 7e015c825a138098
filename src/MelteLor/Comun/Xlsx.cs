/*
 * Builds a minimal .xlsx workbook in memory as a list of sheets and writes it as a zip archive of
 * XML parts. Hoja adds sheets with cleaned names. Guardar then writes content types,
 * relationships, the workbook, styles and one part per sheet. Sheets are numbered from 1 in the
 * same order in every part, so the parts refer to each other consistently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MelteLor.Comun
{
    /// <summary>
    /// El .xlsx a pelo: un libro es un zip con unos pocos XML, y se escribe directo.
    /// </summary>
    public sealed class Xlsx
    {
        /// <summary>
        /// Sheet order here is the order of the workbook tabs and of the numbered sheet parts.
        /// </summary>
        private readonly List<Hoja> _hojas = new List<Hoja>();

        /// <summary>
        /// Agrega una hoja: el nombre se limpia de los caracteres que Excel no admite y se recorta a 31.
        /// </summary>
        public Hoja Hoja(string nombre)
        {
            // A null name starts from the base name; every character in the invalid set is removed
            // before trimming.
            string encaja = new string((nombre ?? Resources.Messages.SheetBaseName())
                .Where(c => Resources.Messages.InvalidSheetNameChars().IndexOf(c) < 0).ToArray()).Trim();
            if (encaja.Length == 0)
            {
                // Example: a name made only of invalid characters, added when two sheets exist,
                // becomes the base name plus 3.
                encaja = Resources.Messages.SheetBaseName() + (_hojas.Count + 1);
            }

            if (encaja.Length > 31)
            {
                encaja = encaja.Substring(0, 31);
            }

            string raiz = encaja;
            for (int n = 2; _hojas.Any(x => string.Equals(x.Nombre, encaja, StringComparison.OrdinalIgnoreCase)); n++)
            {
                string sufijo = " (" + n + ")";
                encaja = raiz.Substring(0, Math.Min(raiz.Length, 31 - sufijo.Length)) + sufijo;
            }

            Hoja hoja = new Hoja(encaja);
            _hojas.Add(hoja);
            return hoja;
        }

        public void Guardar(string ruta)
        {
            if (_hojas.Count == 0)
            {
                // A workbook needs at least one sheet, so saving an empty one adds a default
                // sheet.
                this.Hoja(Resources.Messages.DefaultSheetName());
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ruta)));
            if (File.Exists(ruta))
            {
                // An existing file is deleted first because ZipArchiveMode.Create cannot open an
                // existing file.
                File.Delete(ruta);
            }

            using (System.IO.Compression.ZipArchive zip = System.IO.Compression.ZipFile.Open(ruta, System.IO.Compression.ZipArchiveMode.Create))
            {
                StringBuilder tipos = new StringBuilder();
                tipos.Append(Resources.Messages.XmlDeclaration());
                tipos.Append(Resources.Messages.ContentTypesOpen());
                tipos.Append(Resources.Messages.ContentTypeRels());
                tipos.Append(Resources.Messages.ContentTypeXml());
                tipos.Append(Resources.Messages.ContentTypeWorkbook());
                tipos.Append(Resources.Messages.ContentTypeStyles());
                // One content-type entry per sheet, numbered from 1 to match the sheet parts
                // written last.
                for (int i = 1; i <= _hojas.Count; i++)
                {
                    tipos.Append(string.Format(Resources.Messages.ContentTypeSheetFormat(), i));
                }

                tipos.Append(Resources.Messages.ContentTypesClose());
                WriteEntry(zip, Resources.Messages.ContentTypesPath(), tipos.ToString());
                WriteEntry(
                    zip,
                    Resources.Messages.RootRelsPath(),
                    Resources.Messages.RootRelsXml()
                );

                StringBuilder wb = new StringBuilder();
                wb.Append(Resources.Messages.XmlDeclaration());
                wb.Append(Resources.Messages.WorkbookOpen());
                for (int h = 0; h < _hojas.Count; h++)
                {
                    // The sheet name is escaped, and the 1-based position is passed twice to the
                    // format.
                    wb.Append(string.Format(Resources.Messages.WorkbookSheetFormat(), EscapeXml(_hojas[h].Nombre), h + 1, h + 1));
                }

                wb.Append(Resources.Messages.WorkbookClose());
                WriteEntry(zip, Resources.Messages.WorkbookPath(), wb.ToString());
                StringBuilder relPartes = new StringBuilder();
                relPartes.Append(Resources.Messages.XmlDeclaration());
                relPartes.Append(Resources.Messages.WorkbookRelsOpen());
                for (int r = 0; r < _hojas.Count; r++)
                {
                    relPartes.Append(string.Format(Resources.Messages.WorkbookRelSheetFormat(), r + 1, r + 1));
                }

                // Styles take the number after the last sheet so the relationship numbers never
                // collide; with two sheets they take 3.
                relPartes.Append(string.Format(Resources.Messages.WorkbookRelStylesFormat(), _hojas.Count + 1));
                relPartes.Append(Resources.Messages.WorkbookRelsClose());
                WriteEntry(zip, Resources.Messages.WorkbookRelsPath(), relPartes.ToString());
                WriteEntry(zip, Resources.Messages.StylesPath(), Resources.Messages.StylesXml());
                for (int o = 0; o < _hojas.Count; o++)
                {
                    WriteEntry(zip, string.Format(Resources.Messages.SheetPathFormat(), o + 1), _hojas[o].BuildSheetXml());
                }
            }
        }

        private static void WriteEntry(System.IO.Compression.ZipArchive zip, string entrada, string contenido)
        {
            // UTF-8 without a byte-order mark; disposing the writer closes the entry stream before
            // the next entry is created.
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entrada, System.IO.Compression.CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
            {
                writer.Write(contenido);
            }
        }

        internal static string EscapeXml(string texto)
        {
            // Null becomes the empty text, then four replacements run in a fixed order.
            return (texto ?? Resources.Messages.EmptyText()).Replace(Resources.Messages.EscapeFirst(), Resources.Messages.EscapedFirst()).Replace(Resources.Messages.EscapeSecond(), Resources.Messages.EscapedSecond()).Replace(Resources.Messages.EscapeThird(), Resources.Messages.EscapedThird()).Replace(Resources.Messages.EscapeFourth(), Resources.Messages.EscapedFourth());
        }

        /// <summary>
        /// Índice a letra de columna: 0 a A, 25 a Z, 26 a AA...
        /// </summary>
        internal static string ColumnName(int indice)
        {
            string nombre = Resources.Messages.EmptyText();
            // Shifting to 1-based makes this bijective base 26. Example: 27 becomes 28, remainder
            // 1 gives B and leaves 1, remainder 0 gives A, result AB.
            indice++;
            while (indice > 0)
            {
                int resto = (indice - 1) % 26;
                nombre = (char)(65 + resto) + nombre;
                indice = (indice - 1) / 26;
            }

            return nombre;
        }
    }
}
