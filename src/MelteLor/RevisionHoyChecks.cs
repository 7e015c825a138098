/*
 * Runs a fixed set of self-checks against the add-in's helpers and returns one text report. Each
 * check is a lambda that returns null on success or a failure detail, and AddCheck turns it into a
 * pass or fail line. An exception inside a check is recorded as a failure, so every later check
 * still runs. The rebar lap checks share a two-span test beam built by BuildBeamChain, and the
 * anchorage checks share one rectangular outline and bar. A closing summary line with counts is
 * appended last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelteLor.Electricas;
using MelteLor.Instalaciones;
using MelteLor.Isometrico;

namespace MelteLor
{
    public static class RevisionHoyChecks
    {
        /// <summary>
        /// Each expected name is lowercased and fed back to NormalizeCircuitName with an empty set.
        /// The result must equal the original spelling. A result that is still the lowercased input
        /// gets its own message, separate from any other wrong value.
        /// </summary>
        public static string Run()
        { var messages=new List<string>(); var sinTableros=new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach(var bueno in new[]{Resources.Messages.sg(),Resources.Messages.sH(),Resources.Messages.sh(),Resources.Messages.sI()}){string escrito=bueno.ToLowerInvariant();AddCheck(Resources.Messages.si()+bueno+Resources.Messages.sJ(),()=>{var actual=CircuitosTubosCommand.NormalizeCircuitName(escrito,sinTableros);return actual==escrito?Resources.Messages.BcA()+escrito+Resources.Messages.Bca():actual!=bueno?Resources.Messages.BcB()+actual+Resources.Messages.Bcb()+bueno+Resources.Messages.yg():null;});}
          // Input that should not be normalised must come back unchanged apart from trimming.
          foreach(var malo in new[]{Resources.Messages.sj(),Resources.Messages.sK()})AddCheck(Resources.Messages.sk()+malo+Resources.Messages.sJ(),()=>{var actual=CircuitosTubosCommand.NormalizeCircuitName(malo,sinTableros);return actual!=malo.Trim()?Resources.Messages.BcC()+actual+Resources.Messages.Bcc():null;});
          // The second argument of NormalizeCircuitName changes its result: one check passes a set
          // with one entry, and the other passes the empty set.
          var ConduitNames=new HashSet<string>(StringComparer.OrdinalIgnoreCase){Resources.Messages.sL()};
          AddComparison(Resources.Messages.sl(),Resources.Messages.sM(),()=>CircuitosTubosCommand.NormalizeCircuitName(Resources.Messages.sg(),ConduitNames));AddComparison(Resources.Messages.sm(),Resources.Messages.sN(),()=>CircuitosTubosCommand.NormalizeCircuitName(Resources.Messages.BCt(),sinTableros));
          // mm/304.8 converts millimetres to feet, the length unit the other helpers here work in
          // (MetersToFeet divides by 0.3048).
          foreach(var item in new[]{(6,Resources.Messages.sn()),(8,Resources.Messages.sO()),(12,Resources.Messages.so())}){double mm=item.Item1;string expected=item.Item2;AddComparison(Resources.Messages.sP()+expected+Resources.Messages.sp()+expected+Resources.Messages.sJ(),expected,()=>RotulosRedCommand.FormatDiameter(mm/304.8));}
          AddComparison(Resources.Messages.sQ(),Resources.Messages.sq(),()=>RotulosRedCommand.FormatDiameter(0.0520833));AddComparison(Resources.Messages.sR(),Resources.Messages.sr(),()=>RotulosRedCommand.FormatDiameter(12/384.0));AddComparison(Resources.Messages.sS(),Resources.Messages.ss(),()=>RotulosRedCommand.FormatDiameter(0.75/18));
          // The 110 and 90 mm cases expect the same label. A failure also reports the norma flag
          // that FormatoDiametro sets through its out parameter.
          foreach(var item in new[]{(110,Resources.Messages.sT()),(90,Resources.Messages.sT()),(50,Resources.Messages.st())}){int mm=item.Item1;string esperado=item.Item2;AddCheck(Resources.Messages.sU()+(mm).ToString()+Resources.Messages.su()+esperado+Resources.Messages.sJ(),()=>{var actual=IsometricoSolver.FormatoDiametro(mm/304.8,UnidadDiametro.Pulgadas,out var norma);return actual!=esperado?Resources.Messages.BcD()+actual+Resources.Messages.sJ()+(norma?Resources.Messages.Bcd():Resources.Messages.bu()):null;});}
          // With 0.275 m anchorage at each outer end, the 8.9 m chain would need 9.45 m, which
          // exceeds the 9 m MaxBarLength, so at least two pieces are required. A piece touching
          // the first start or the last end gets that anchorage added before it is compared with 9
          // m. The 1e-9 margins absorb rounding in the stations. The solver's failure count must
          // also be zero.
          AddCheck(Resources.Messages.sV(),()=>{var tramos=BuildBeamChain(MetersToFeet(0.275),out var fallos);if(tramos.Count<2)return Resources.Messages.BCo()+tramos.Count+Resources.Messages.BCP();double primero=tramos[0].Item1,ultimo=tramos[tramos.Count-1].Item2;foreach(var (desde,hasta) in tramos){double largo=hasta-desde+(desde<=primero+1e-9?MetersToFeet(0.275):0)+(hasta>=ultimo-1e-9?MetersToFeet(0.275):0);if(largo>MetersToFeet(9)+1e-6)return Resources.Messages.BCp()+(largo*0.3048).ToString(Resources.Messages.JO())+Resources.Messages.BCQ();}return fallos!=0?fallos+Resources.Messages.BCq():null;});
          // Each joint is the overlap between the previous piece's end and the next piece's start.
          // It fails when the overlap reaches into the 3.3–5.6 m band around the middle support at
          // 4.45 m.
          AddCheck(Resources.Messages.sv(),()=>{var tramos=BuildBeamChain(MetersToFeet(0.275),out _);for(int k=1;k<tramos.Count;k++){double inicio=tramos[k].Item1,finAnterior=tramos[k-1].Item2;if(inicio<MetersToFeet(5.6)-1e-6&&finAnterior>MetersToFeet(3.3)+1e-6)return Resources.Messages.BCR()+(inicio*0.3048).ToString(Resources.Messages.JO())+Resources.Messages.iD()+(finAnterior*0.3048).ToString(Resources.Messages.JO())+Resources.Messages.BCr();}return null;});
          // The parsed diameter must exist and lie within 0.01 of the expected millimetre value. A
          // null result is reported with a fallback text.
          foreach(var item in new[]{(Resources.Messages.sW(),8.0),(Resources.Messages.sw(),15.875),(Resources.Messages.sX(),15.875),(Resources.Messages.sx(),9.525)}){var nombre=item.Item1;double mm=item.Item2;AddCheck(string.Format(Resources.Messages.sY(),nombre,mm),()=>{var d=MelteLor.Metrados.MetradoServicio.DiametroDelNombre(nombre);return d is null||!(Math.Abs(d.Value-mm)<0.01)?Resources.Messages.BCo()+(d?.ToString(Resources.Messages.hw())??Resources.Messages.BcE()):null;});}
          // With zero anchorage the chain is 8.9 m, under the 9 m limit, so exactly one piece is
          // expected.
          AddCheck(Resources.Messages.sy(),()=>{var tramos=BuildBeamChain(0,out _);return tramos.Count!=1?Resources.Messages.BCS()+tramos.Count+Resources.Messages.BCs():null;});
          // These warnings must be classed as norm-only by EsSoloNorma.
          foreach(var (nombre,aviso) in new[]{(Resources.Messages.sZ(),Resources.Messages.sz()),(Resources.Messages.TA(),Resources.Messages.Ta()),(Resources.Messages.TB(),Resources.Messages.Tb())})AddCheck(Resources.Messages.TC()+nombre+Resources.Messages.Tc(),()=>!SectionSketchGeometry.EsSoloNorma(aviso)?Resources.Messages.Bce()+aviso+Resources.Messages.sJ():null);
          // These blocking texts must not be classed as norm-only. textoEn only labels the check.
          foreach(var (textoEn,bloqueo) in new[]{(Resources.Messages.TD(),Resources.Messages.Td()),(Resources.Messages.TE(),Resources.Messages.Te())}){var texto=textoEn;AddCheck(Resources.Messages.TF()+texto+Resources.Messages.Tf(),()=>!SectionSketchGeometry.EsSoloNorma(bloqueo)?null:Resources.Messages.BcF()+bloqueo+Resources.Messages.sJ());}
          // The outline is a 4 by 2 rectangle in the XY plane, and the bar sits 0.1 from its
          // bottom edge, so the interior lies toward +Y.
          var contorno=new[]{new XYZ(0,0,0),new XYZ(4,0,0),new XYZ(4,2,0),new XYZ(0,2,0)}; var barra=new XYZ(1,.1,0);
          var anclaje=new PlacaEndAnchorage{BottomEnabled=true,BottomLength=0.3/0.3048,Embedment=0.6/0.3048,BottomSide=PlacaLegSide.Interior};
          // With the stack flags (true, false), the path must have three points. The first two
          // must share Z at minus the 0.6 m embedment, and the leg between them must be 0.3 m
          // long. The leg must end toward smaller Y than it starts. The last point must end at Z
          // 10. Lengths in the messages are shown in centimetres (feet × 30.48).
          AddCheck(Resources.Messages.TG(),()=>{var p=anclaje.Path(barra,0,10,new PlacaStackPosition(true,false),contorno);return p.Count!=3?Resources.Messages.BCU()+p.Count+Resources.Messages.BCu():Math.Abs(p[1].Z+0.6/0.3048)>1e-9?Resources.Messages.BCV()+(p[1].Z*30.48).ToString(Resources.Messages.ic())+Resources.Messages.BCv():Math.Abs(p[0].Z-p[1].Z)>1e-9?Resources.Messages.BCW():Math.Abs(p[0].DistanceTo(p[1])-0.3/0.3048)>1e-9?Resources.Messages.BCw()+(p[0].DistanceTo(p[1])*30.48).ToString(Resources.Messages.ic())+Resources.Messages.BCX():p[0].Y<=p[1].Y?Resources.Messages.BCx():!(Math.Abs(p[2].Z-10)<1e-9)?Resources.Messages.BCY()+p[2].Z.ToString():null;});
          // With the first stack flag off, the path must be only two points starting at Z 0.
          AddCheck(Resources.Messages.Tg(),()=>{var p=anclaje.Path(barra,0,10,new PlacaStackPosition(false,false),contorno);return p.Count!=2||!(Math.Abs(p[0].Z)<1e-9)?Resources.Messages.BCU()+p.Count+Resources.Messages.BCy()+(p[0].Z*30.48).ToString(Resources.Messages.ic())+Resources.Messages.BCZ():null;});
          // Lines starting with the BCT prefix are counted, and the summary reports that count and
          // the number of remaining lines.
          int chequeos=messages.Count(m=>m.StartsWith(Resources.Messages.BCT(),StringComparison.Ordinal));messages.Add(Resources.Messages.TH()+chequeos+Resources.Messages.Th()+(messages.Count-chequeos)+Resources.Messages.TI());
          return string.Join(Environment.NewLine,messages);

          // Uses exact string equality, so any difference in case or spacing is a failure.
          void AddComparison(string name, string expected, Func<string> actual) => AddCheck(name, () => {var value = actual(); return value != expected ? Resources.Messages.Bcf() + expected + Resources.Messages.BcG() + value + Resources.Messages.sJ() : null;});
          // A null result means pass. An exception becomes a failure line carrying the exception
          // type name and message.
          void AddCheck(string name,Func<string?> test) { try{var message=test();messages.Add(message==null?Resources.Messages.aZR()+name:Resources.Messages.aZq()+name+Resources.Messages.gH()+message); }catch(Exception ex){messages.Add(Resources.Messages.aZq()+name+Resources.Messages.BCz()+ex.GetType().Name+Resources.Messages.gH()+ex.Message);} }
        }
        internal static double MetersToFeet(double meters){return meters/0.3048;}
        /// <summary>
        /// Builds a beam with columns at 0, 4.45 and 8.9 m, each 0.3 m wide, and spans of 0.15–4.3
        /// and 4.6–8.75 m. It limits bars to 9 m with an explicit 0.6 m lap, then splits the range
        /// 0 to 8.9 m. It returns the piece (start, end) stations in feet and the solver's failure
        /// count.
        /// </summary>
        internal static List<(double,double)> BuildBeamChain(double anchorage,out int failures)
        {
            var apoyos=new[]{CreateSupport(0,0),CreateSupport(1,4.45),CreateSupport(2,8.9)};
            return BeamRebarSolver.Empalmar(new BeamChain{Label=Resources.Messages.Ti(),Beams=new BeamGeometry[0],Supports=apoyos,Spans=new[]{CreateSpan(0,0.15,4.3,ref apoyos),CreateSpan(1,4.6,8.75,ref apoyos)},Origin=XYZ.Zero,Direction=XYZ.BasisX,Across=XYZ.BasisY},new BeamRebarDefinition{Options={MaxBarLength=MetersToFeet(9)},Lap={ExplicitLength=MetersToFeet(0.6)}},MetersToFeet(0),MetersToFeet(8.9),false,null,out failures,anchorage,null,true);
        }
         internal static BeamSupport CreateSupport(int index,double station)=>new BeamSupport{Index=index,Kind=BeamSupportKind.Column,Station=MetersToFeet(station),Width=MetersToFeet(0.3)};
         /// <summary>
         /// The span links supports[index] and supports[index + 1], so index must be below the last
         /// support index.
         /// </summary>
         private static BeamSpan CreateSpan(int index,double start,double end,ref BeamSupport[] supports)=>new BeamSpan{Index=index,Start=MetersToFeet(start),End=MetersToFeet(end),Width=MetersToFeet(0.25),Height=MetersToFeet(0.5),CentreUp=0,Beams=new ElementId[0],LeftSupport=supports[index],RightSupport=supports[index+1]};
    }
}
