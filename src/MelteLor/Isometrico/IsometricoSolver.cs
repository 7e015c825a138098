/*
 * Turns the runs, fixtures and fittings of one drawing group into flat isometric geometry
 * (ResultadoIso), and holds the small rules the command asks of it: the projection and its depth,
 * the system class of a piping system type, fixture names, line styles per class, the diameter
 * label and the scale that fits the sheet. Coordinates stay in feet; paper sizes come from the
 * drawing scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelteLor.Isometrico
{
    public static class IsometricoSolver
    {
        private static readonly double Cos30 = Math.Sqrt(3.0) / 2.0;

        /// <summary>Gira la planta <paramref name="giro"/> cuartos de vuelta.</summary>
        private static (double, double) Girar(double x, double y, int giro) => (((giro % 4) + 4) % 4) switch
        {
            1 => (-y, x),
            2 => (-x, -y),
            3 => (y, -x),
            _ => (x, y)
        };

        /// <summary>Proyección isométrica: el observador mira desde (-1,-1,+1) de la planta girada.</summary>
        public static Punto2 Proyectar(Punto3 p, int giro)
        {
            var (x, y) = Girar(p.X, p.Y, giro);
            return new Punto2((x - y) * Cos30, (x + y) * 0.5 + p.Z);
        }

        /// <summary>Distancia al observador a lo largo de la visual: menor es más cerca.</summary>
        public static double Profundidad(Punto3 p, int giro)
        {
            var (x, y) = Girar(p.X, p.Y, giro);
            return (x + y - p.Z) / Math.Sqrt(3.0);
        }

        /// <summary>Clase del sistema por el nombre del tipo y, si no lo dice, por su clasificación.</summary>
        public static ClaseSistema Clasificar(string nombre, string clasificacion)
        {
            string n = (nombre ?? "").ToLowerInvariant();
            if (n.Contains("caliente") || n.Contains("hot")) return ClaseSistema.AguaCaliente;
            if (n.Contains("ventila") || n.Contains("vent")) return ClaseSistema.Ventilacion;
            if (n.Contains("pluvial") || n.Contains("lluvia") || n.Contains("storm")) return ClaseSistema.Pluvial;
            if (n.Contains("desag") || n.Contains("residual") || n.Contains("sanitar")) return ClaseSistema.Desague;
            if (n.Contains("agua") || n.Contains("fria") || n.Contains("fría") || n.Contains("water")) return ClaseSistema.Agua;
            return (clasificacion ?? "") switch
            {
                "DomesticHotWater" => ClaseSistema.AguaCaliente,
                "DomesticColdWater" => ClaseSistema.Agua,
                "Sanitary" => ClaseSistema.Desague,
                "Vent" => ClaseSistema.Ventilacion,
                "Storm" => ClaseSistema.Pluvial,
                _ => ClaseSistema.Otro
            };
        }

        /// <summary>Nombre largo del tipo reconocido; si no se reconoce, el nombre de Revit.</summary>
        public static string NombreAparato(string familia, string tipo)
        {
            TipoAparato t = GlifosIso.ClasificarAparato(familia, tipo);
            return t == TipoAparato.Desconocido ? (string.IsNullOrWhiteSpace(tipo) ? familia ?? "" : tipo) : GlifosIso.NombreLargo(t);
        }

        /// <summary>Las redes por gravedad llevan flechas de sentido de flujo.</summary>
        public static bool LlevaFlechas(ClaseSistema clase) => clase == ClaseSistema.Desague || clase == ClaseSistema.Pluvial;

        /// <summary>Subcategoría de línea de cada clase: nombre, color y grosor.</summary>
        public static (string, byte, byte, byte, int) Estilo(ClaseSistema clase) => clase switch
        {
            ClaseSistema.Agua => ("MelteLor - Agua fría", 0, 112, 192, 3),
            ClaseSistema.AguaCaliente => ("MelteLor - Agua caliente", 192, 0, 0, 3),
            ClaseSistema.Desague => ("MelteLor - Desagüe", 0, 128, 0, 4),
            ClaseSistema.Ventilacion => ("MelteLor - Ventilación", 0, 128, 0, 2),
            ClaseSistema.Pluvial => ("MelteLor - Pluvial", 0, 160, 160, 3),
            _ => ("MelteLor - Tubería", 0, 0, 0, 2)
        };

        /// <summary>Patrón de línea: 0 continuo, 1 trazos (ventilación y agua caliente).</summary>
        public static int Patron(ClaseSistema clase) => clase == ClaseSistema.Ventilacion || clase == ClaseSistema.AguaCaliente ? 1 : 0;

        // Diámetros comerciales de tubería: exterior en mm y nominal en pulgadas.
        private static readonly (double Mm, string Pulgadas)[] Comerciales =
        {
            (16, "1/2\""), (20, "1/2\""), (21, "1/2\""), (25, "3/4\""), (26.5, "3/4\""), (32, "1\""), (33, "1\""),
            (40, "1 1/4\""), (42, "1 1/4\""), (48, "1 1/2\""), (50, "2\""), (63, "2\""), (60, "2\""), (75, "2 1/2\""),
            (90, "3\""), (110, "4\""), (114, "4\""), (160, "6\""), (200, "8\"")
        };

        /// <summary>Rótulo de un diámetro en pies. <paramref name="norma"/> dice si es un diámetro
        /// comercial de la tabla; si no, se da el valor medido.</summary>
        public static string FormatoDiametro(double diametroPies, UnidadDiametro unidad, out bool norma)
        {
            double mm = diametroPies * 304.8;
            var comercial = Comerciales.Where(c => Math.Abs(c.Mm - mm) <= 1.0).OrderBy(c => Math.Abs(c.Mm - mm)).ToList();
            norma = comercial.Count > 0;
            switch (unidad)
            {
                case UnidadDiametro.Milimetros:
                    return Math.Round(norma ? comercial[0].Mm : mm).ToString(CultureInfo.InvariantCulture) + "mm";
                case UnidadDiametro.Centimetros:
                    return Math.Round((norma ? comercial[0].Mm : mm) / 10.0, 1).ToString(CultureInfo.InvariantCulture) + "cm";
                default:
                    return norma ? comercial[0].Pulgadas : Instalaciones.RotulosRedCommand.FormatDiameter(diametroPies);
            }
        }

        /// <summary>Primera escala de la lista en la que el dibujo cabe en el marco (recto o girado),
        /// descontando el margen a cada lado; si no cabe en ninguna, la mayor.</summary>
        public static int EscalaQueEntra(IEnumerable<Punto3> puntos, int giro, int[] escalas, double anchoMm, double altoMm, double margenMm)
        {
            var p2 = puntos.Select(p => Proyectar(p, giro)).ToList();
            if (p2.Count == 0 || escalas.Length == 0) return escalas.FirstOrDefault();
            double ancho = (p2.Max(p => p.X) - p2.Min(p => p.X)) * 304.8, alto = (p2.Max(p => p.Y) - p2.Min(p => p.Y)) * 304.8;
            double w = anchoMm - 2 * margenMm, h = altoMm - 2 * margenMm;
            foreach (int e in escalas.OrderBy(e => e))
            {
                if (ancho / e <= w && alto / e <= h || ancho / e <= h && alto / e <= w) return e;
            }
            return escalas.Max();
        }

        /// <summary>Resuelve el dibujo de un grupo: tubos, uniones por cercanía, flechas,
        /// rótulos de diámetro, aparatos, accesorios, niveles, título y leyenda.</summary>
        public static ResultadoIso Resolver(List<TramoIso> tramos, List<AparatoIso> aparatos, List<AccesorioIso> accesorios, OpcionesIso op)
        {
            var res = new ResultadoIso();
            int giro = op.Giro;
            double mm = op.Escala / 304.8;                 // 1 mm de lámina en pies de modelo
            double alto = op.AltoTexto * op.Escala;        // alto del texto en el modelo
            Punto2 P(Punto3 p) => Proyectar(p, giro);
            double AnchoTexto(string s) => s.Length * alto * 0.8 * op.FactorAncho;

            // Tubos.
            for (int i = 0; i < tramos.Count; i++)
            {
                var t = tramos[i];
                res.Lineas.Add(new LineaIso(P(t.PointA), P(t.PointB), TipoLinea.Tubo, i, t.Clase));
                res.Tubos++;
            }

            // Extremos sueltos (sin nudo) que quedan a menos de la tolerancia: se unen.
            var sueltos = new List<(Punto3, int)>();
            for (int i = 0; i < tramos.Count; i++)
            {
                if (tramos[i].NudoA < 0) sueltos.Add((tramos[i].PointA, i));
                if (tramos[i].NudoB < 0) sueltos.Add((tramos[i].PointB, i));
            }
            for (int a = 0; a < sueltos.Count; a++)
                for (int b = a + 1; b < sueltos.Count; b++)
                {
                    if (sueltos[a].Item2 == sueltos[b].Item2) continue;
                    double d = sueltos[a].Item1.Distancia(sueltos[b].Item1);
                    if (d > 1e-9 && d <= op.ToleranciaUnion)
                    {
                        res.Lineas.Add(new LineaIso(P(sueltos[a].Item1), P(sueltos[b].Item1), TipoLinea.Union, sueltos[a].Item2, tramos[sueltos[a].Item2].Clase));
                        res.UnionesPorCercania++;
                    }
                }

            // Flechas de sentido de flujo: en el medio del tubo, hacia el extremo más bajo.
            if (op.Flechas)
                for (int i = 0; i < tramos.Count; i++)
                {
                    var t = tramos[i];
                    if (!LlevaFlechas(t.Clase) || t.PointA.Distancia(t.PointB) < op.LargoMinimoRotulo) continue;
                    Punto2 a = P(t.PointA), b = P(t.PointB);
                    if (t.PointB.Z > t.PointA.Z) (a, b) = (b, a);
                    Punto2 dir = (b - a) * (1.0 / Math.Max((b - a).Largo, 1e-12)), n = new Punto2(-dir.Y, dir.X);
                    Punto2 punta = a + (b - a) * 0.5, cola = punta - dir * (3 * mm);
                    res.Lineas.Add(new LineaIso(punta, cola + n * (1.2 * mm), TipoLinea.Flecha, i, t.Clase));
                    res.Lineas.Add(new LineaIso(punta, cola - n * (1.2 * mm), TipoLinea.Flecha, i, t.Clase));
                    res.Flechas++;
                }

            // Rótulos de diámetro (y longitud) al costado de cada tubo que alcanza el largo mínimo.
            var ocupadas = new List<Caja>();
            for (int i = 0; i < tramos.Count; i++)
            {
                var t = tramos[i];
                double largo = t.PointA.Distancia(t.PointB);
                if (largo < op.LargoMinimoRotulo) continue;
                string diam = FormatoDiametro(t.Diametro, op.Unidad, out _);
                if (!res.Diametros.Contains(diam)) res.Diametros.Add(diam);
                string texto = op.Longitudes ? diam + " L=" + largo.ToString("0.00", CultureInfo.InvariantCulture) : diam;
                Punto2 a = P(t.PointA), b = P(t.PointB), medio = a + (b - a) * 0.5;
                var caja = Caja.Centrada(medio + new Punto2(0, alto), AnchoTexto(texto), alto);
                var rotulo = new TextoIso { Texto = texto, Tipo = TipoTexto.Diametro, Caja = caja, Tramo = i };
                rotulo.Choca = ocupadas.Any(c => c.Toca(caja));
                if (rotulo.Choca) res.EtiquetasConChoque++;
                ocupadas.Add(caja);
                res.Textos.Add(rotulo);
            }

            // Aparatos: sus sólidos, con lo oculto quitado, y su nombre debajo.
            if (op.Aparatos)
            {
                var conTipo = aparatos.Where(a => a.Tipo != null).ToList();
                var dibujos = conTipo.Select(a => GlifosIso.BuildFixtureGeometry(a, a.Tipo.Value,
                    a.Clase == ClaseSistema.Agua || a.Clase == ClaseSistema.AguaCaliente)).ToList();
                var segmentos = GlifosIso.ProjectFixturesToSegments(dibujos, giro);
                for (int k = 0; k < conTipo.Count; k++)
                {
                    foreach (var (a, b) in segmentos[k]) res.Lineas.Add(new LineaIso(a, b, TipoLinea.Glifo, -1, conTipo[k].Clase));
                    if (segmentos[k].Count > 0) res.AparatosDibujados++;
                    string nombre = conTipo[k].Nombre;
                    if (!string.IsNullOrEmpty(nombre))
                        res.Textos.Add(new TextoIso { Texto = nombre, Tipo = TipoTexto.Aparato,
                            Caja = Caja.Centrada(P(conTipo[k].Punto) - new Punto2(0, 2 * alto), AnchoTexto(nombre), alto) });
                }
                res.Aparatos = aparatos.Count;
            }

            // Accesorios con su signo de catálogo, alineado con el tubo.
            foreach (var acc in accesorios)
            {
                if (acc.Tipo == TipoSimbolo.Ninguno) continue;
                Punto2 c = P(acc.Punto);
                Punto2 dir = acc.Direccion.Largo < 1e-9 ? new Punto2(1, 0) : P(acc.Punto + acc.Direccion) - c;
                dir = dir.Largo < 1e-12 ? new Punto2(1, 0) : dir * (1.0 / dir.Largo);
                var trazos = new List<(Punto2, Punto2)>();
                double hueco = GlifosIso.Simbolo(acc.Tipo, c, dir, mm, trazos, res.Rellenos);
                foreach (var (a, b) in trazos) res.Lineas.Add(new LineaIso(a, b, TipoLinea.Simbolo, -1, acc.Clase));
                res.Simbolos.Add(new SimboloIso { Tipo = acc.Tipo, Centro = c, Dir = dir, Hueco = hueco, Clase = acc.Clase, Id = acc.Id, Punto3D = acc.Punto });
                if (acc.Tipo == TipoSimbolo.Desconocido) res.AccesoriosSueltos++;
            }

            var todos = res.Lineas.SelectMany(l => new[] { l.Start, l.End }).ToList();
            if (todos.Count == 0) return res;
            double minX = todos.Min(p => p.X), maxX = todos.Max(p => p.X), minY = todos.Min(p => p.Y), maxY = todos.Max(p => p.Y);

            // Líneas de nivel: a la cota de cada nivel dentro del dibujo, con su nombre.
            if (op.MarcarNiveles)
            {
                double zMin = tramos.Count > 0 ? tramos.Min(t => Math.Min(t.PointA.Z, t.PointB.Z)) : 0;
                double zMax = tramos.Count > 0 ? tramos.Max(t => Math.Max(t.PointA.Z, t.PointB.Z)) : 0;
                foreach (var nivel in op.Niveles.Where(n => n.Z >= zMin - 0.5 && n.Z <= zMax + 0.5))
                {
                    double y = P(new Punto3(0, 0, nivel.Z)).Y;
                    res.Lineas.Add(new LineaIso(new Punto2(minX, y), new Punto2(maxX, y), TipoLinea.Nivel, -1));
                    res.Textos.Add(new TextoIso { Texto = nivel.Nombre, Tipo = TipoTexto.Nivel, Izquierda = true,
                        Caja = new Caja(maxX + alto, y, maxX + alto + AnchoTexto(nivel.Nombre), y + alto) });
                    res.MarcasNivel++;
                }
            }

            // Título y subtítulo bajo el dibujo; leyenda de diámetros y signos a la derecha.
            double yTexto = minY - 3 * alto;
            foreach (var (texto, tipo) in new[] { (op.Titulo, TipoTexto.Titulo), (op.Subtitulo, TipoTexto.Titulo) })
            {
                if (string.IsNullOrEmpty(texto)) continue;
                res.Textos.Add(new TextoIso { Texto = texto, Tipo = tipo, Caja = Caja.Centrada(new Punto2((minX + maxX) / 2, yTexto), AnchoTexto(texto), alto) });
                yTexto -= 2 * alto;
            }
            if (op.Leyenda)
            {
                res.Leyenda.AddRange(res.Simbolos.Select(s => GlifosIso.NombreSimbolo(s.Tipo)).Distinct());
                double y = maxY;
                foreach (string linea in res.Diametros.Concat(res.Leyenda))
                {
                    res.Textos.Add(new TextoIso { Texto = linea, Tipo = TipoTexto.Leyenda, Izquierda = true,
                        Caja = new Caja(maxX + 4 * alto, y - alto, maxX + 4 * alto + AnchoTexto(linea), y) });
                    y -= 2 * alto;
                }
            }

            var cajas = res.Textos.Select(t => t.Caja).ToList();
            minX = Math.Min(minX, cajas.Count > 0 ? cajas.Min(c => c.MinX) : minX);
            maxX = Math.Max(maxX, cajas.Count > 0 ? cajas.Max(c => c.MaxX) : maxX);
            minY = Math.Min(minY, cajas.Count > 0 ? cajas.Min(c => c.MinY) : minY);
            maxY = Math.Max(maxY, cajas.Count > 0 ? cajas.Max(c => c.MaxY) : maxY);
            res.Ancho = maxX - minX;
            res.Alto = maxY - minY;
            res.AnchoPapelMm = res.Ancho / mm;
            res.AltoPapelMm = res.Alto / mm;
            return res;
        }
    }
}
