/*
 * Estimates daily drinking-water demand and draws it. Rooms with positive area are collected,
 * dwelling rooms are grouped by department into bedroom counts, and a form prefilled from these
 * values lets the user pick the method, building type, extra-use areas and reserve option. Litres
 * come from a bedroom coefficient, the lot-area table or the per-bedroom array, plus
 * per-square-meter rates for extra uses. All of them are accumulated through the local Agregar
 * into table rows and a running total, from which the reserve volumes are derived. Every cancel
 * path returns before the transaction starts, so the model changes only when the run succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Messages = global::Resources.Messages;

namespace MelteLor.Instalaciones
{
    /// <summary>
    /// Calcula la dotación diaria de agua potable y el volumen de reserva,
    /// y los dibuja en una vista de diseño.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DotacionAguaCommand : MelteLor.Comun.ComandoSeguro
    {
        private const string Titulo = "Dotación de agua";
        /// <summary>
        /// 0.3048 squared; converts the square feet that Room.Area reports into square meters.
        /// </summary>
        private const double M2 = 0.09290304;

        /// <summary>Dotación diaria según el área del lote.</summary>
        private static readonly (double hasta, double litros)[] PorLote =
        {
            (200, 1500), (300, 1700), (400, 1900), (500, 2100), (600, 2200),
            (700, 2300), (800, 2400), (900, 2500), (1000, 2600), (1200, 2800),
            (1400, 3000), (1700, 3400), (2000, 3800), (2500, 4500), (3000, 5000),
        };

        /// <summary>Dotación diaria, por número de dormitorios.</summary>
        private static readonly double[] PorDormitorios = { 0, 500, 850, 1200, 1350, 1500 };

        protected override Result Ejecutar(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            // Delegates to the public overload, which needs only the UIApplication.
            return Ejecutar(commandData.Application, ref message);
        }

        public Result Ejecutar(UIApplication app, ref string message)
        {
            // A refused license check ends the command as Cancelled, not Failed, and sets no
            // message.
            if (!global::App.Icons.LicenseGate.IsCommandAllowed(app, GetType(), true))
            {
                return Result.Cancelled;
            }

            Document doc = MelteLor.Comun.ModoPrueba.Documento(app);
            // Family documents have no project rooms, so they fail here with a message instead of
            // producing an empty table.
            if (doc == null || doc.IsFamilyDocument)
            {
                message = Messages.ZU();
                return Result.Failed;
            }

            // Rooms with zero area are dropped, so they count neither as dwellings, as
            // unclassified rooms, nor toward any prefilled area.
            var rooms = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .Cast<Room>()
                .Where(r => r.Area > 0)
                .ToList();

            // Since && binds tighter than ||, a room qualifies if its name contains CdM, Cdm or
            // CdN, or contains BHH or asZ without being exactly a default name; in both cases
            // IsCountedRoom must also be false.
            var vivienda = rooms
                .Where(r => (RoomNameIsAnyOf(r, Messages.CdM(), Messages.Cdm(), Messages.CdN())
                             || RoomNameIsAnyOf(r, Messages.BHH(), Messages.asZ()) && !IsDefaultRoomName(GetRoomName(r)))
                            && !IsCountedRoom(r))
                .ToList();
            // Counted over all rooms, not only dwellings, and shown in the form text only when
            // above zero.
            int noCasificados = rooms.Count(r => IsDefaultRoomName(GetRoomName(r)));
            // One group per trimmed department value, with Messages.bu() as the fallback key; the
            // group size is taken as that unit's bedroom count, e.g. three matching rooms in one
            // department give (dept, 3).
            List<(string area, int dormitorios)> dormitoriosEncontrados = vivienda
                .GroupBy(r => (r.get_Parameter(BuiltInParameter.ROOM_DEPARTMENT)?.AsString() ?? Messages.bu()).Trim())
                .Select(g => (g.Key, g.Count()))
                .ToList();

            // Each Opcion and Numero is registered under a Messages key and read back later with
            // the same key, so the keys here and in the Leer calls must stay identical.
            var ventana = new MelteLor.Comun.Formulario(
                Messages.BKr(),
                string.Format(Messages.BKS(), vivienda.Count, Math.Max(1, dormitoriosEncontrados.Count)) +
                (noCasificados > 0 ? string.Format(Messages.BKs(), noCasificados) : Messages.bu()));
            ventana.BotonAceptar = Messages.BKT();
            ventana.Opcion(Messages.BKt(), Messages.BKU(), new[] { Messages.BKu(), Messages.BKV() }, 0, true);
            ventana.Opcion(Messages.BKv(), Messages.BKW(), new[] { Messages.BKw(), Messages.BKX(), Messages.BKx(), Messages.BKY() }, 0, true);
            // Defaults to index 1 when more than one department group was found, otherwise to 0.
            ventana.Opcion(Messages.Xp(), Messages.BKy(), new[] { Messages.BKZ(), Messages.BKz() }, dormitoriosEncontrados.Count > 1 ? 1 : 0, true);
            // Prefilled with the dwelling-room count only when at most one department group
            // exists; otherwise 0.
            ventana.Numero(Messages.BkA(), Messages.Bka(), dormitoriosEncontrados.Count <= 1 ? vivienda.Count : 0, Messages.bu());
            ventana.Numero(Messages.BkB(), Messages.Bkb(), 0, Messages.asj());
            // Prefilled areas sum every room whose lowercased name contains one of the keys,
            // converted to m² and rounded to one decimal.
            ventana.Numero(Messages.BkC(), Messages.Bkc(), Math.Round(AreaM2(new[] { Messages.BkD() }), 1), Messages.asj());
            ventana.Numero(Messages.Bkd(), Messages.BkE(), Math.Round(AreaM2(new[] { Messages.Bke(), Messages.BkF(), Messages.Bkd() }), 1), Messages.asj());
            ventana.Numero(Messages.Bkf(), Messages.BkG(), Math.Round(AreaM2(new[] { Messages.Bkg(), Messages.BkH(), Messages.Bkh() }), 1), Messages.asj());
            ventana.Numero(Messages.BkI(), Messages.Bki(), Math.Round(AreaM2(new[] { Messages.BkJ(), Messages.Bkj(), Messages.BkK() }), 1), Messages.asj());
            ventana.Opcion(Messages.Bkk(), Messages.BkL(), new[] { Messages.Bkl(), Messages.BkM(), Messages.Bkm(), Messages.BkN() }, 0, true);
            if (!ventana.Mostrar(app))
            {
                return Result.Cancelled;
            }

            bool porDormitorios = ventana.LeerOpcion(Messages.BKt()) == 0;
            int modoConsumo = ventana.LeerOpcion(Messages.BKv());
            bool edificacionMultifamiliar = ventana.LeerOpcion(Messages.Xp()) == 1;
            // Sums only rooms left under the fallback key, i.e. dwelling rooms without a
            // department value.
            int dormitoriosTotal = dormitoriosEncontrados.Where(d => d.area == Messages.bu()).Sum(d => d.dormitorios);
            // A multifamily run with unassigned dwelling rooms is stopped and the count is
            // reported, because those rooms would otherwise be merged into a single unit.
            if (edificacionMultifamiliar && dormitoriosTotal > 0)
            {
                MelteLor.Comun.Aviso.Mostrar(Messages.BKr(), string.Format(Messages.Bkn(), dormitoriosTotal) + Messages.BkO());
                return Result.Cancelled;
            }

            if (!edificacionMultifamiliar)
            {
                // For a single dwelling the detected groups are discarded and replaced by the
                // entered number, rounded (2.6 gives 3); zero or less leaves no group.
                int unico = (int)Math.Round(ventana.LeerNumero(Messages.BkA()));
                dormitoriosEncontrados = unico > 0
                    ? new List<(string area, int dormitorios)> { (Messages.bu(), unico) }
                    : new List<(string area, int dormitorios)>();
            }

            // Option 0 of the consumption choice is rejected here when the bedroom method has
            // groups, so the switch below only meets 1, 2 or 3.
            if (porDormitorios && modoConsumo == 0 && dormitoriosEncontrados.Count > 0)
            {
                MelteLor.Comun.Aviso.Mostrar(Messages.BKr(), Messages.Bko());
                return Result.Cancelled;
            }

            var filas = new List<(string[] celdas, bool cabecera)>
            {
                (new[] { Messages.BkP(), Messages.Bkp(), Messages.BkQ() }, true),
            };
            var resumen = new List<string>();
            double total = 0;
            var grupos = dormitoriosEncontrados.Count > 0
                ? dormitoriosEncontrados
                : new List<(string area, int dormitorios)>();

            // With no groups neither branch runs, and only the extra uses below can raise the
            // total.
            if (porDormitorios && grupos.Count > 0)
            {
                double litros;
                switch (modoConsumo)
                {
                    case 1:
                        litros = 169;
                        break;
                    case 2:
                        litros = 155;
                        break;
                    default:
                        litros = 129;
                        break;
                }
                foreach (var grupo in grupos)
                {
                    // Coefficient: 1 bedroom gives 2, 2 gives 3, 3 or more gives bedrooms + 1;
                    // e.g. 4 bedrooms with mode 1 give 5 × 169 = 845 litres.
                    int coef = grupo.dormitorios == 1 ? 2 : grupo.dormitorios == 2 ? 3 : 4 + (grupo.dormitorios - 3);
                    string ambiente = grupo.area.Length > 0 ? Messages.Bkq() + grupo.area : Messages.BKy();
                    Agregar(ambiente, string.Format(Messages.BkR(), grupo.dormitorios, coef, litros), coef * litros);
                    // The note about more than three bedrooms is added only for a single dwelling.
                    if (grupo.dormitorios > 3 && !edificacionMultifamiliar)
                    {
                        resumen.Add(ambiente + Messages.Bkr());
                    }
                }
                resumen.Add(Messages.BkS());
            }
            else if (!porDormitorios && grupos.Count > 0)
            {
                if (!edificacionMultifamiliar)
                {
                    double lote = ventana.LeerNumero(Messages.BkB());
                    // A lot of zero or less cancels, which also guarantees the First lookup below
                    // finds a row.
                    if (lote <= 0)
                    {
                        MelteLor.Comun.Aviso.Mostrar(Messages.BKr(), Messages.Bks());
                        return Result.Cancelled;
                    }
                    // Above 3000 m², 5000 plus 100 litres per started 100 m²: 3250 gives ceil(2.5)
                    // = 3, so 5300. Otherwise the first row whose limit is at least the lot: 450
                    // gives 2100.
                    double litros = lote > 3000
                        ? 5000 + Math.Ceiling((lote - 3000) / 100) * 100
                        : PorLote.First(p => lote <= p.hasta).litros;
                    Agregar(Messages.BkT(), string.Format(Messages.Bkt(), lote), litros);
                }
                else
                {
                    foreach (var grupo in grupos)
                    {
                        // Clamped to 1..5 so it indexes PorDormitorios safely; 7 bedrooms read
                        // index 5 (1500 litres) and add a summary note.
                        int dorm = global::Annotations.ValueHelpers.Clamp(grupo.dormitorios, 1, 5);
                        if (grupo.dormitorios > 5)
                        {
                            resumen.Add(Messages.BkU() + grupo.area + Messages.Bku());
                        }
                        Agregar(Messages.BkU() + (grupo.area.Length > 0 ? grupo.area : Messages.nw()),
                            string.Format(Messages.BkV(), grupo.dormitorios), PorDormitorios[dorm]);
                    }
                }
                resumen.Add(Messages.Bkv());
            }

            double estar = ventana.LeerNumero(Messages.BkC());
            double servicio = ventana.LeerNumero(Messages.Bkd());
            double parqueo = ventana.LeerNumero(Messages.Bkf());
            double otros = ventana.LeerNumero(Messages.BkI());
            if (estar > 0)
            {
                // Extra uses add fixed litres per m²; the next one has a 500-litre floor, so 40 m²
                // gives max(500, 240) = 500.
                Agregar(Messages.BkW(), string.Format(Messages.Bkw(), estar), estar * 6);
            }
            if (servicio > 0)
            {
                Agregar(Messages.BkX(), string.Format(Messages.Bkx(), servicio), Math.Max(500, servicio * 6));
            }
            if (otros > 0)
            {
                Agregar(Messages.Bki(), string.Format(Messages.BkY(), otros), otros * 2);
            }
            if (parqueo > 0)
            {
                Agregar(Messages.Bky(), string.Format(Messages.BkZ(), parqueo), parqueo * 2);
            }
            // A zero total cancels before the transaction, leaving the model unchanged.
            if (total <= 0)
            {
                MelteLor.Comun.Aviso.Mostrar(Messages.BKr(), Messages.Bkz());
                return Result.Cancelled;
            }

            // Added directly rather than through Agregar so the total does not count itself.
            filas.Add((new[] { Messages.BLA(), Messages.bu(), Formato(total) }, true));

            int reserva = ventana.LeerOpcion(Messages.Bkk());
            var reservas = new List<(string[] celdas, bool cabecera)>
            {
                (new[] { Messages.BLa(), Messages.BLB(), Messages.BLb() }, true),
            };
            switch (reserva)
            {
                case 0:
                    // Option 0 splits into two volumes, both rounded up: a 2100-litre total gives
                    // 1575 and 700.
                    double reservaSeca = Math.Ceiling(total * 0.75);
                    double humeda = Math.Ceiling(total / 3);
                    reservas.Add((new[] { Messages.aFi(), Messages.BLC(), Formato(reservaSeca) }, false));
                    reservas.Add((new[] { Messages.BLc(), Messages.BLD(), Formato(humeda) }, false));
                    resumen.Add(Messages.BLd() + TextoPorVolumen(reservaSeca) + Messages.BLE() + TextoPorVolumen(humeda) + Messages.BLe());
                    resumen.Add(Messages.BLF());
                    break;
                case 1:
                case 2:
                    // Any other option stores the whole total with a 1000-litre floor: 850 gives
                    // 1000.
                    double seca = Math.Max(1000, Math.Ceiling(total));
                    reservas.Add((new[] { reserva == 1 ? Messages.BLc() : Messages.aFi(), Messages.BLf(), Formato(seca) }, false));
                    resumen.Add(Messages.BLG() + TextoPorVolumen(seca) + Messages.BLe());
                    break;
                default:
                    double otra = Math.Max(1000, Math.Ceiling(total));
                    reservas.Add((new[] { Messages.BLg(), Messages.BLH(), Formato(otra) }, false));
                    break;
            }
            resumen.Add(Messages.BLh());

            using (var tx = new Transaction(doc, Messages.BLI()))
            {
                FailureHandlingOptions opciones = tx.GetFailureHandlingOptions();
                // The preprocessor is installed before Start so it handles failures raised while
                // this transaction draws.
                opciones.SetFailuresPreprocessor(new MelteLor.Comun.SinAvisos());
                tx.SetFailureHandlingOptions(opciones);
                tx.Start();
                var vista = MelteLor.Comun.TablaDibujo.Vista(doc, Messages.BLi());
                // Tabla returns the y where the table ends; the reserve table is placed 16 below
                // it and the notes at the following y, so the three stack vertically.
                double y = MelteLor.Comun.TablaDibujo.Tabla(doc, vista, Messages.BLJ(), filas, new double[] { 55, 60, 30 }, 0, 0, 7);
                y = MelteLor.Comun.TablaDibujo.Tabla(doc, vista, Messages.BLj(), reservas, new double[] { 55, 60, 30 }, 0, y - 16, 7);
                MelteLor.Comun.TablaDibujo.Notas(doc, vista, resumen, 0, y);
                tx.Commit();
            }

            var informe = new List<string>(resumen);
            // The header rows are skipped; rows with an empty middle cell are written without it,
            // and table rows go before the notes while reserve rows go after them.
            informe.InsertRange(0, filas.Skip(1).Select(c => c.celdas[1].Length <= 0
                ? c.celdas[0] + Messages.gH() + c.celdas[2] + Messages.Cdn()
                : c.celdas[0] + Messages.gH() + c.celdas[1] + Messages.atA() + c.celdas[2] + Messages.Cdn()));
            informe.AddRange(reservas.Skip(1).Select(c => c.celdas[0] + Messages.gH() + c.celdas[2] + Messages.CdO() + c.celdas[1] + Messages.Sc()));
            MelteLor.Comun.Informe.Mostrar(Messages.BKr(), Messages.BLK() + Formato(total) + Messages.BLk(), informe);
            return Result.Succeeded;

            // Captures rooms, so its results depend only on the filtered list above.
            double AreaM2(string[] k)
            {
                return rooms.Where(c => RoomNameIsAnyOf(c, k)).Sum(r => r.Area) * M2;
            }

            // The only path that adds a demand row, keeping total equal to the sum of the
            // non-header rows.
            void Agregar(string ambiente, string clasificacion, double litros)
            {
                filas.Add((new[] { ambiente, clasificacion, Formato(litros) }, false));
                total += litros;
            }
        }

        private static string Formato(double l)
        {
            // Format string and culture both come from Messages, so output varies only with those
            // values, not with the machine culture.
            return l.ToString(Messages.Xx(), CultureInfo.GetCultureInfo(Messages.aiR()));
        }

        private static string TextoPorVolumen(double l)
        {
            // Picks one of four texts by volume, with 5000, 12000 and 30000 litres as inclusive
            // upper limits.
            if (l <= 5000)
            {
                return Messages.BLm();
            }
            if (l <= 12000)
            {
                return Messages.BLM();
            }
            return l <= 30000 ? Messages.BLl() : Messages.BLL();
        }

        /// <summary>Nombre del ambiente en minúsculas.</summary>
        internal static string GetRoomName(Room habitacion)
        {
            // Lowercased with the invariant culture; since Contains and == are case-sensitive,
            // every key compared against this must be lowercase.
            return (habitacion.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? Messages.bu()).ToLowerInvariant();
        }

        internal static bool RoomNameIsAnyOf(Room habitacion, params string[] claves)
        {
            // Substring match, so any key found anywhere in the name counts; with no keys the
            // result is false.
            return claves.Any(clave => GetRoomName(habitacion).Contains(clave));
        }

        internal static bool IsDefaultRoomName(string nombre)
        {
            string uso = nombre.Trim();
            // Exact comparison after trimming, unlike the substring match above, so a longer name
            // containing one of these is not a default name.
            return uso == Messages.BHH() || uso == Messages.asZ() || uso == Messages.BLN();
        }

        internal static bool IsCountedRoom(Room habitacion)
        {
            // True only when the name contains one of the nine keys and, ignoring leading spaces,
            // starts with none of the three prefixes; such rooms are left out of the dwelling
            // list.
            if (!RoomNameIsAnyOf(habitacion, Messages.BLn(), Messages.BLO(), Messages.BLo(), Messages.BLP(), Messages.BLp(), Messages.BLQ(), Messages.BLq(), Messages.BLR(), Messages.BLr()))
            {
                return false;
            }
            string atributo = GetRoomName(habitacion).TrimStart();
            return !atributo.StartsWith(Messages.BLS()) && !atributo.StartsWith(Messages.BLs()) && !atributo.StartsWith(Messages.BLT());
        }
    }
}
