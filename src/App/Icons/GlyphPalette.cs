/*
 * Maps a command id to four glyph strings and returns the pair that suits the current theme.
 * GetGlyphColors does two lookups. PorId turns the command id into a glyph key, and Glifos turns
 * that key into a GlyphColors that holds a Claro32/Claro16 pair and an Oscuro32/Oscuro16 pair.
 * Many command ids share one glyph key, so each GlyphColors is built once and reused for all of
 * them. Both tables are filled from Resources.Messages calls when the class is first used, and
 * after that they are only read. GlyphColors gives those four strings value equality, hashing, a
 * text form, copying and deconstruction.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace App.Icons;

/// <summary>
/// Static, so every caller shares the two tables below. The runtime runs their initializers once,
/// in the order they appear, before the class is first used. If any Resources.Messages call throws
/// there, that use and every later use of the class fail with TypeInitializationException.
/// </summary>
internal static class GlyphPalette
{
    /// <summary>
    /// Returns null instead of throwing when either lookup misses: the command id is unknown, or
    /// its glyph key has no entry in Glifos. On success the tuple always holds the 32 variant first
    /// and the 16 variant second, so callers can pick by position. A null commandId is not handled
    /// here, and Dictionary.TryGetValue throws ArgumentNullException for it.
    /// </summary>
    public static (string, string)? GetGlyphColors(string commandId, bool darkTheme)
    {
        // Both lookups use the default string comparer, so the command id must match a key
        // exactly, including case. The short-circuiting || means the second lookup runs only when
        // the first succeeded, which is the only case where glyphKey holds a real key.
        if (!PorId.TryGetValue(commandId, out string glyphKey) || !Glifos.TryGetValue(glyphKey, out GlyphColors? colors))
            return null;
        // With darkTheme true, a found entry yields (Oscuro32, Oscuro16). With false it yields
        // (Claro32, Claro16). Only the strings are returned, never the GlyphColors itself, so a
        // caller cannot change the shared table entry through this method.
        return darkTheme ? (colors.Oscuro32, colors.Oscuro16) : (colors.Claro32, colors.Claro16);
    }

    /// <summary>
    /// Command id to glyph key, both taken from Resources.Messages calls. Several commands share a
    /// glyph this way. For example, the result of jA is the value for eight command ids, and the
    /// results of jj, jC, IX, jJ, jo, Kk, jk, jK, Jy, KG and Ke are each used for more than one.
    /// The [key] = value form assigns through the indexer, not Add. So if two lines ever produced
    /// the same key, the later one would replace the earlier one without an exception.
    /// </summary>
    private static readonly Dictionary<string, string> PorId = new Dictionary<string, string>
    {
        [Resources.Messages.v()] = Resources.Messages.JU(),
        [Resources.Messages.y()] = Resources.Messages.Ju(),
        [Resources.Messages.ch()] = Resources.Messages.JV(),
        [Resources.Messages.ck()] = Resources.Messages.Jv(),
        [Resources.Messages.cn()] = Resources.Messages.JW(),
        [Resources.Messages.cq()] = Resources.Messages.Jw(),
        [Resources.Messages.ct()] = Resources.Messages.JX(),
        [Resources.Messages.cv()] = Resources.Messages.Jx(),
        [Resources.Messages.cy()] = Resources.Messages.JY(),
        [Resources.Messages.Db()] = Resources.Messages.Jy(),
        [Resources.Messages.De()] = Resources.Messages.JZ(),
        [Resources.Messages.Dh()] = Resources.Messages.Jz(),
        [Resources.Messages.ab()] = Resources.Messages.jA(),
        [Resources.Messages.Dk()] = Resources.Messages.ja(),
        [Resources.Messages.Dm()] = Resources.Messages.jB(),
        [Resources.Messages.Dt()] = Resources.Messages.jb(),
        [Resources.Messages.ae()] = Resources.Messages.jC(),
        [Resources.Messages.Ej()] = Resources.Messages.jc(),
        [Resources.Messages.Em()] = Resources.Messages.jD(),
        [Resources.Messages.Ep()] = Resources.Messages.jC(),
        [Resources.Messages.Et()] = Resources.Messages.jd(),
        [Resources.Messages.Ey()] = Resources.Messages.jE(),
        [Resources.Messages.eb()] = Resources.Messages.je(),
        [Resources.Messages.ah()] = Resources.Messages.jF(),
        [Resources.Messages.eZ()] = Resources.Messages.jf(),
        [Resources.Messages.FC()] = Resources.Messages.jG(),
        [Resources.Messages.FF()] = Resources.Messages.jg(),
        [Resources.Messages.FI()] = Resources.Messages.jH(),
        [Resources.Messages.FL()] = Resources.Messages.jh(),
        [Resources.Messages.FN()] = Resources.Messages.jI(),
        [Resources.Messages.FQ()] = Resources.Messages.ji(),
        [Resources.Messages.an()] = Resources.Messages.jJ(),
        [Resources.Messages.aU()] = Resources.Messages.jA(),
        [Resources.Messages.al()] = Resources.Messages.jj(),
        [Resources.Messages.BD()] = Resources.Messages.jA(),
        [Resources.Messages.dg()] = Resources.Messages.jA(),
        [Resources.Messages.dx()] = Resources.Messages.jA(),
        [Resources.Messages.er()] = Resources.Messages.jA(),
        [Resources.Messages.da()] = Resources.Messages.jA(),
        [Resources.Messages.BF()] = Resources.Messages.jJ(),
        [Resources.Messages.FT()] = Resources.Messages.jK(),
        [Resources.Messages.FV()] = Resources.Messages.jk(),
        [Resources.Messages.FX()] = Resources.Messages.jL(),
        [Resources.Messages.Bh()] = Resources.Messages.jl(),
        [Resources.Messages.dk()] = Resources.Messages.jM(),
        [Resources.Messages.dm()] = Resources.Messages.jm(),
        [Resources.Messages.dp()] = Resources.Messages.jN(),
        [Resources.Messages.ds()] = Resources.Messages.jn(),
        [Resources.Messages.di()] = Resources.Messages.jO(),
        [Resources.Messages.dv()] = Resources.Messages.jo(),
        [Resources.Messages.eq()] = Resources.Messages.jo(),
        [Resources.Messages.Bk()] = Resources.Messages.jP(),
        [Resources.Messages.ee()] = Resources.Messages.jp(),
        [Resources.Messages.eh()] = Resources.Messages.jQ(),
        [Resources.Messages.ej()] = Resources.Messages.jq(),
        [Resources.Messages.em()] = Resources.Messages.jR(),
        [Resources.Messages.eo()] = Resources.Messages.jr(),
        [Resources.Messages.Bn()] = Resources.Messages.jS(),
        [Resources.Messages.BS()] = Resources.Messages.js(),
        [Resources.Messages.Bs()] = Resources.Messages.jT(),
        [Resources.Messages.Bt()] = Resources.Messages.jt(),
        [Resources.Messages.BT()] = Resources.Messages.jU(),
        [Resources.Messages.BU()] = Resources.Messages.ju(),
        [Resources.Messages.Cn()] = Resources.Messages.jV(),
        [Resources.Messages.Cw()] = Resources.Messages.jv(),
        [Resources.Messages.Ew()] = Resources.Messages.jW(),
        [Resources.Messages.eX()] = Resources.Messages.jw(),
        [Resources.Messages.Ec()] = Resources.Messages.jX(),
        [Resources.Messages.eT()] = Resources.Messages.jx(),
        [Resources.Messages.Dp()] = Resources.Messages.jY(),
        [Resources.Messages.Dr()] = Resources.Messages.jy(),
        [Resources.Messages.Ef()] = Resources.Messages.jZ(),
        [Resources.Messages.dz()] = Resources.Messages.jz(),
        [Resources.Messages.eV()] = Resources.Messages.KA(),
        [Resources.Messages.Ct()] = Resources.Messages.Ka(),
        [Resources.Messages.bX()] = Resources.Messages.KB(),
        [Resources.Messages.BW()] = Resources.Messages.Kb(),
        [Resources.Messages.Cy()] = Resources.Messages.KC(),
        [Resources.Messages.cb()] = Resources.Messages.Kc(),
        [Resources.Messages.ce()] = Resources.Messages.KD(),
        [Resources.Messages.CG()] = Resources.Messages.jj(),
        [Resources.Messages.ba()] = Resources.Messages.Kd(),
        [Resources.Messages.CA()] = Resources.Messages.KE(),
        [Resources.Messages.CD()] = Resources.Messages.Ke(),
        [Resources.Messages.Ci()] = Resources.Messages.KF(),
        [Resources.Messages.bd()] = Resources.Messages.Kf(),
        [Resources.Messages.bH()] = Resources.Messages.KG(),
        [Resources.Messages.Kg()] = Resources.Messages.KG(),
        [Resources.Messages.bI()] = Resources.Messages.KH(),
        [Resources.Messages.bL()] = Resources.Messages.Kh(),
        [Resources.Messages.bl()] = Resources.Messages.KI(),
        [Resources.Messages.bM()] = Resources.Messages.Ki(),
        [Resources.Messages.bm()] = Resources.Messages.KJ(),
        [Resources.Messages.bn()] = Resources.Messages.Kj(),
        [Resources.Messages.bq()] = Resources.Messages.KK(),
        [Resources.Messages.aQ()] = Resources.Messages.IX(),
        [Resources.Messages.Dw()] = Resources.Messages.Kk(),
        [Resources.Messages.Dy()] = Resources.Messages.Kk(),
        [Resources.Messages.dc()] = Resources.Messages.jA(),
        [Resources.Messages.aW()] = Resources.Messages.jk(),
        [Resources.Messages.aY()] = Resources.Messages.jK(),
        [Resources.Messages.BB()] = Resources.Messages.jj(),
        [Resources.Messages.de()] = Resources.Messages.Jy(),
        [Resources.Messages.aS()] = Resources.Messages.IX(),
        [Resources.Messages.Cl()] = Resources.Messages.Ke(),
    };

    /// <summary>
    /// Glyph key to its four glyph strings, always passed in constructor order: Claro32, Claro16,
    /// Oscuro32, Oscuro16. Each GlyphColors here is shared by every command id in PorId that maps
    /// to its key. A glyph key that appears in PorId but not here makes GetGlyphColors return null
    /// for those commands, so a new command needs a matching entry in both tables. The field is
    /// readonly, so the dictionary reference cannot be replaced. Its contents can still change, but
    /// nothing outside this class can reach them.
    /// </summary>
    private static readonly Dictionary<string, GlyphColors> Glifos = new Dictionary<string, GlyphColors>
    {
        [Resources.Messages.jh()] = new GlyphColors(Resources.Messages.KL(), Resources.Messages.Kl(), Resources.Messages.KM(), Resources.Messages.Km()),
        [Resources.Messages.jg()] = new GlyphColors(Resources.Messages.KN(), Resources.Messages.Kn(), Resources.Messages.KO(), Resources.Messages.Ko()),
        [Resources.Messages.jG()] = new GlyphColors(Resources.Messages.KP(), Resources.Messages.Kp(), Resources.Messages.KQ(), Resources.Messages.Kq()),
        [Resources.Messages.jH()] = new GlyphColors(Resources.Messages.KR(), Resources.Messages.Kr(), Resources.Messages.KS(), Resources.Messages.Ks()),
        [Resources.Messages.jf()] = new GlyphColors(Resources.Messages.KT(), Resources.Messages.Kt(), Resources.Messages.KU(), Resources.Messages.Ku()),
        [Resources.Messages.jF()] = new GlyphColors(Resources.Messages.KV(), Resources.Messages.Kv(), Resources.Messages.KW(), Resources.Messages.Kw()),
        [Resources.Messages.Ju()] = new GlyphColors(Resources.Messages.KX(), Resources.Messages.Kx(), Resources.Messages.KY(), Resources.Messages.Ky()),
        [Resources.Messages.jI()] = new GlyphColors(Resources.Messages.KZ(), Resources.Messages.Kz(), Resources.Messages.kA(), Resources.Messages.ka()),
        [Resources.Messages.jL()] = new GlyphColors(Resources.Messages.kB(), Resources.Messages.kb(), Resources.Messages.kC(), Resources.Messages.kc()),
        [Resources.Messages.Kf()] = new GlyphColors(Resources.Messages.kD(), Resources.Messages.kd(), Resources.Messages.kE(), Resources.Messages.ke()),
        [Resources.Messages.Jv()] = new GlyphColors(Resources.Messages.kF(), Resources.Messages.kf(), Resources.Messages.kG(), Resources.Messages.kg()),
        [Resources.Messages.jQ()] = new GlyphColors(Resources.Messages.kH(), Resources.Messages.kh(), Resources.Messages.kI(), Resources.Messages.ki()),
        [Resources.Messages.Jz()] = new GlyphColors(Resources.Messages.kJ(), Resources.Messages.kj(), Resources.Messages.kK(), Resources.Messages.kk()),
        [Resources.Messages.IX()] = new GlyphColors(Resources.Messages.kL(), Resources.Messages.kl(), Resources.Messages.kM(), Resources.Messages.km()),
        [Resources.Messages.KE()] = new GlyphColors(Resources.Messages.kN(), Resources.Messages.kn(), Resources.Messages.kO(), Resources.Messages.ko()),
        [Resources.Messages.KI()] = new GlyphColors(Resources.Messages.kP(), Resources.Messages.kp(), Resources.Messages.kQ(), Resources.Messages.kq()),
        [Resources.Messages.jk()] = new GlyphColors(Resources.Messages.kR(), Resources.Messages.kr(), Resources.Messages.kS(), Resources.Messages.ks()),
        [Resources.Messages.jB()] = new GlyphColors(Resources.Messages.kT(), Resources.Messages.kt(), Resources.Messages.kU(), Resources.Messages.ku()),
        [Resources.Messages.KJ()] = new GlyphColors(Resources.Messages.kV(), Resources.Messages.kv(), Resources.Messages.kW(), Resources.Messages.kw()),
        [Resources.Messages.jb()] = new GlyphColors(Resources.Messages.kX(), Resources.Messages.kx(), Resources.Messages.kY(), Resources.Messages.ky()),
        [Resources.Messages.Ki()] = new GlyphColors(Resources.Messages.kZ(), Resources.Messages.kz(), Resources.Messages.LA(), Resources.Messages.La()),
        [Resources.Messages.jn()] = new GlyphColors(Resources.Messages.LB(), Resources.Messages.Lb(), Resources.Messages.LC(), Resources.Messages.Lc()),
        [Resources.Messages.jP()] = new GlyphColors(Resources.Messages.LD(), Resources.Messages.Ld(), Resources.Messages.LE(), Resources.Messages.Le()),
        [Resources.Messages.jJ()] = new GlyphColors(Resources.Messages.LF(), Resources.Messages.Lf(), Resources.Messages.LG(), Resources.Messages.Lg()),
        [Resources.Messages.jW()] = new GlyphColors(Resources.Messages.LH(), Resources.Messages.Lh(), Resources.Messages.LI(), Resources.Messages.Li()),
        [Resources.Messages.jw()] = new GlyphColors(Resources.Messages.LJ(), Resources.Messages.Lj(), Resources.Messages.LK(), Resources.Messages.Lk()),
        [Resources.Messages.jX()] = new GlyphColors(Resources.Messages.LL(), Resources.Messages.Ll(), Resources.Messages.LM(), Resources.Messages.Lm()),
        [Resources.Messages.jx()] = new GlyphColors(Resources.Messages.LN(), Resources.Messages.Ln(), Resources.Messages.LO(), Resources.Messages.Lo()),
        [Resources.Messages.jY()] = new GlyphColors(Resources.Messages.LP(), Resources.Messages.Lp(), Resources.Messages.LQ(), Resources.Messages.Lq()),
        [Resources.Messages.jy()] = new GlyphColors(Resources.Messages.LR(), Resources.Messages.Lr(), Resources.Messages.LS(), Resources.Messages.Ls()),
        [Resources.Messages.jZ()] = new GlyphColors(Resources.Messages.LT(), Resources.Messages.Lt(), Resources.Messages.LU(), Resources.Messages.Lu()),
        [Resources.Messages.jz()] = new GlyphColors(Resources.Messages.LV(), Resources.Messages.Lv(), Resources.Messages.LW(), Resources.Messages.Lw()),
        [Resources.Messages.KA()] = new GlyphColors(Resources.Messages.LX(), Resources.Messages.Lx(), Resources.Messages.LY(), Resources.Messages.Ly()),
        [Resources.Messages.Ka()] = new GlyphColors(Resources.Messages.LZ(), Resources.Messages.Lz(), Resources.Messages.lA(), Resources.Messages.la()),
        [Resources.Messages.jE()] = new GlyphColors(Resources.Messages.lB(), Resources.Messages.lb(), Resources.Messages.lC(), Resources.Messages.lc()),
        [Resources.Messages.je()] = new GlyphColors(Resources.Messages.lD(), Resources.Messages.ld(), Resources.Messages.lE(), Resources.Messages.le()),
        [Resources.Messages.jd()] = new GlyphColors(Resources.Messages.lF(), Resources.Messages.lf(), Resources.Messages.lG(), Resources.Messages.lg()),
        [Resources.Messages.jD()] = new GlyphColors(Resources.Messages.lH(), Resources.Messages.lh(), Resources.Messages.lI(), Resources.Messages.li()),
        [Resources.Messages.jc()] = new GlyphColors(Resources.Messages.lJ(), Resources.Messages.lj(), Resources.Messages.lK(), Resources.Messages.lk()),
        [Resources.Messages.ji()] = new GlyphColors(Resources.Messages.lL(), Resources.Messages.ll(), Resources.Messages.lM(), Resources.Messages.lm()),
        [Resources.Messages.jC()] = new GlyphColors(Resources.Messages.lN(), Resources.Messages.ln(), Resources.Messages.lO(), Resources.Messages.lo()),
        [Resources.Messages.Jy()] = new GlyphColors(Resources.Messages.lP(), Resources.Messages.lp(), Resources.Messages.lQ(), Resources.Messages.lq()),
        [Resources.Messages.JU()] = new GlyphColors(Resources.Messages.lR(), Resources.Messages.lr(), Resources.Messages.lS(), Resources.Messages.ls()),
        [Resources.Messages.Kd()] = new GlyphColors(Resources.Messages.lT(), Resources.Messages.lt(), Resources.Messages.lU(), Resources.Messages.lu()),
        [Resources.Messages.KD()] = new GlyphColors(Resources.Messages.lV(), Resources.Messages.lv(), Resources.Messages.lW(), Resources.Messages.lw()),
        [Resources.Messages.KG()] = new GlyphColors(Resources.Messages.lX(), Resources.Messages.lx(), Resources.Messages.lY(), Resources.Messages.ly()),
        [Resources.Messages.jS()] = new GlyphColors(Resources.Messages.lZ(), Resources.Messages.lz(), Resources.Messages.MA(), Resources.Messages.Ma()),
        [Resources.Messages.jN()] = new GlyphColors(Resources.Messages.MB(), Resources.Messages.Mb(), Resources.Messages.MC(), Resources.Messages.Mc()),
        [Resources.Messages.jj()] = new GlyphColors(Resources.Messages.MD(), Resources.Messages.Md(), Resources.Messages.ME(), Resources.Messages.Me()),
        [Resources.Messages.ja()] = new GlyphColors(Resources.Messages.MF(), Resources.Messages.Mf(), Resources.Messages.MG(), Resources.Messages.Mg()),
        [Resources.Messages.Jx()] = new GlyphColors(Resources.Messages.MH(), Resources.Messages.Mh(), Resources.Messages.MI(), Resources.Messages.Mi()),
        [Resources.Messages.JY()] = new GlyphColors(Resources.Messages.MJ(), Resources.Messages.Mj(), Resources.Messages.MK(), Resources.Messages.Mk()),
        [Resources.Messages.Kc()] = new GlyphColors(Resources.Messages.ML(), Resources.Messages.Ml(), Resources.Messages.MM(), Resources.Messages.Mm()),
        [Resources.Messages.KH()] = new GlyphColors(Resources.Messages.MN(), Resources.Messages.Mn(), Resources.Messages.MO(), Resources.Messages.Mo()),
        [Resources.Messages.jo()] = new GlyphColors(Resources.Messages.MP(), Resources.Messages.Mp(), Resources.Messages.MQ(), Resources.Messages.Mq()),
        [Resources.Messages.jv()] = new GlyphColors(Resources.Messages.MR(), Resources.Messages.Mr(), Resources.Messages.MS(), Resources.Messages.Ms()),
        [Resources.Messages.jV()] = new GlyphColors(Resources.Messages.MT(), Resources.Messages.Mt(), Resources.Messages.MU(), Resources.Messages.Mu()),
        [Resources.Messages.jR()] = new GlyphColors(Resources.Messages.MV(), Resources.Messages.Mv(), Resources.Messages.MW(), Resources.Messages.Mw()),
        [Resources.Messages.JZ()] = new GlyphColors(Resources.Messages.MX(), Resources.Messages.Mx(), Resources.Messages.MY(), Resources.Messages.My()),
        [Resources.Messages.Ke()] = new GlyphColors(Resources.Messages.MZ(), Resources.Messages.Mz(), Resources.Messages.mA(), Resources.Messages.ma()),
        [Resources.Messages.jm()] = new GlyphColors(Resources.Messages.mB(), Resources.Messages.mb(), Resources.Messages.mC(), Resources.Messages.mc()),
        [Resources.Messages.JV()] = new GlyphColors(Resources.Messages.mD(), Resources.Messages.md(), Resources.Messages.mE(), Resources.Messages.me()),
        [Resources.Messages.JW()] = new GlyphColors(Resources.Messages.mF(), Resources.Messages.mf(), Resources.Messages.mG(), Resources.Messages.mg()),
        [Resources.Messages.Kh()] = new GlyphColors(Resources.Messages.mH(), Resources.Messages.mh(), Resources.Messages.mI(), Resources.Messages.mi()),
        [Resources.Messages.jA()] = new GlyphColors(Resources.Messages.mJ(), Resources.Messages.mj(), Resources.Messages.mK(), Resources.Messages.mk()),
        [Resources.Messages.Kk()] = new GlyphColors(Resources.Messages.mL(), Resources.Messages.ml(), Resources.Messages.mM(), Resources.Messages.mm()),
        [Resources.Messages.jr()] = new GlyphColors(Resources.Messages.mN(), Resources.Messages.mn(), Resources.Messages.mO(), Resources.Messages.mo()),
        [Resources.Messages.jO()] = new GlyphColors(Resources.Messages.mP(), Resources.Messages.mp(), Resources.Messages.mQ(), Resources.Messages.mq()),
        [Resources.Messages.KK()] = new GlyphColors(Resources.Messages.mR(), Resources.Messages.mr(), Resources.Messages.mS(), Resources.Messages.ms()),
        [Resources.Messages.KC()] = new GlyphColors(Resources.Messages.mT(), Resources.Messages.mt(), Resources.Messages.mU(), Resources.Messages.mu()),
        [Resources.Messages.jT()] = new GlyphColors(Resources.Messages.mV(), Resources.Messages.mv(), Resources.Messages.mW(), Resources.Messages.mw()),
        [Resources.Messages.Kj()] = new GlyphColors(Resources.Messages.mX(), Resources.Messages.mx(), Resources.Messages.mY(), Resources.Messages.my()),
        [Resources.Messages.KF()] = new GlyphColors(Resources.Messages.mZ(), Resources.Messages.mz(), Resources.Messages.NA(), Resources.Messages.Na()),
        [Resources.Messages.jp()] = new GlyphColors(Resources.Messages.NB(), Resources.Messages.Nb(), Resources.Messages.NC(), Resources.Messages.Nc()),
        [Resources.Messages.jl()] = new GlyphColors(Resources.Messages.ND(), Resources.Messages.Nd(), Resources.Messages.NE(), Resources.Messages.Ne()),
        [Resources.Messages.Jw()] = new GlyphColors(Resources.Messages.NF(), Resources.Messages.Nf(), Resources.Messages.NG(), Resources.Messages.Ng()),
        [Resources.Messages.ju()] = new GlyphColors(Resources.Messages.NH(), Resources.Messages.Nh(), Resources.Messages.NI(), Resources.Messages.Ni()),
        [Resources.Messages.js()] = new GlyphColors(Resources.Messages.NJ(), Resources.Messages.Nj(), Resources.Messages.NK(), Resources.Messages.Nk()),
        [Resources.Messages.jM()] = new GlyphColors(Resources.Messages.NL(), Resources.Messages.Nl(), Resources.Messages.NM(), Resources.Messages.Nm()),
        [Resources.Messages.jt()] = new GlyphColors(Resources.Messages.NN(), Resources.Messages.Nn(), Resources.Messages.NO(), Resources.Messages.No()),
        [Resources.Messages.jq()] = new GlyphColors(Resources.Messages.NP(), Resources.Messages.Np(), Resources.Messages.NQ(), Resources.Messages.Nq()),
        [Resources.Messages.KB()] = new GlyphColors(Resources.Messages.NR(), Resources.Messages.Nr(), Resources.Messages.NS(), Resources.Messages.Ns()),
        [Resources.Messages.Kb()] = new GlyphColors(Resources.Messages.NT(), Resources.Messages.Nt(), Resources.Messages.NU(), Resources.Messages.Nu()),
        [Resources.Messages.jK()] = new GlyphColors(Resources.Messages.NV(), Resources.Messages.Nv(), Resources.Messages.NW(), Resources.Messages.Nw()),
        [Resources.Messages.JX()] = new GlyphColors(Resources.Messages.NX(), Resources.Messages.Nx(), Resources.Messages.NY(), Resources.Messages.Ny()),
        [Resources.Messages.jU()] = new GlyphColors(Resources.Messages.NZ(), Resources.Messages.Nz(), Resources.Messages.nA(), Resources.Messages.na()),
    };

    /// <summary>
    /// Holds the four glyph strings for one glyph key and compares by value. Two instances are
    /// equal when all four strings match by ordinal comparison, whether or not they are the same
    /// object. The class is sealed, so the EqualityContract check in Equals always compares
    /// typeof(GlyphColors) with itself. The properties have setters, so instances can change;
    /// GlyphPalette never calls those setters.
    /// </summary>
    internal sealed class GlyphColors : IEquatable<GlyphColors>
    {
        /// <summary>
        /// Backing fields for the four properties. Equals, GetHashCode and the copy constructor
        /// read each field by name. A new field takes part in equality, hashing or copying only if
        /// it is also added to each of those members.
        /// </summary>
        private string _claro32;
        private string _claro16;
        private string _oscuro32;
        private string _oscuro16;

        /// <summary>
        /// Every entry in Glifos depends on this parameter order. Swapping two arguments still
        /// compiles, because all four are strings, but it swaps those glyphs. No argument is
        /// checked, so null strings are stored as given.
        /// </summary>
        public GlyphColors(string claro32, string claro16, string oscuro32, string oscuro16)
        {
            _claro32 = claro32;
            _claro16 = claro16;
            _oscuro32 = oscuro32;
            _oscuro16 = oscuro16;
        }

        /// <summary>
        /// Used only by Clone. It copies the four string references, and strings are immutable, so
        /// a later setter call on either instance does not affect the other.
        /// </summary>
        private GlyphColors(GlyphColors original)
        {
            _claro32 = original._claro32;
            _claro16 = original._claro16;
            _oscuro32 = original._oscuro32;
            _oscuro16 = original._oscuro16;
        }

        /// <summary>
        /// The type two instances must share to be equal, and the seed of GetHashCode. In this
        /// sealed class it is always typeof(GlyphColors).
        /// </summary>
        private Type EqualityContract => typeof(GlyphColors);

        /// <summary>
        /// Plain wrappers over the fields, with no validation and no change notification. Setting
        /// any of them changes what Equals and GetHashCode return for that instance.
        /// </summary>
        public string Claro32 { get => _claro32; set => _claro32 = value; }
        public string Claro16 { get => _claro16; set => _claro16 = value; }
        public string Oscuro32 { get => _oscuro32; set => _oscuro32 = value; }
        public string Oscuro16 { get => _oscuro16; set => _oscuro16 = value; }

        /// <summary>
        /// Builds the text from the Resources.Messages.ayX and JL strings, then the labelled values
        /// from PrintMembers, then a space and a closing brace. PrintMembers always returns true,
        /// so the space before '}' is always added.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append(Resources.Messages.ayX());
            builder.Append(Resources.Messages.JL());
            if (PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        /// <summary>
        /// Appends each value after its own Resources.Messages label, in the order Claro32,
        /// Claro16, Oscuro32, Oscuro16. StringBuilder.Append with a null string appends nothing, so
        /// a null property leaves its label followed directly by the next label. The true result
        /// tells ToString that members were written.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException when little stack remains, before any
            // text is appended.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append(Resources.Messages.ayx());
            builder.Append(Claro32);
            builder.Append(Resources.Messages.ayY());
            builder.Append(Claro16);
            builder.Append(Resources.Messages.ayy());
            builder.Append(Oscuro32);
            builder.Append(Resources.Messages.ayZ());
            builder.Append(Oscuro16);
            return true;
        }

        /// <summary>
        /// Defined as the negation of == so the two operators always agree.
        /// </summary>
        public static bool operator !=(GlyphColors? left, GlyphColors? right)
        {
            return !(left == right);
        }

        public static bool operator ==(GlyphColors? left, GlyphColors? right)
        {
            // Same reference, including both null, gives true. Otherwise a null left gives false,
            // and a non-null left defers to Equals(GlyphColors). The casts to object make these
            // reference checks; without them, == here would call this operator again and recurse
            // without end.
            return (object?)left == right || ((object?)left != null && left.Equals(right));
        }

        public override int GetHashCode()
        {
            // Starts from the hash of EqualityContract, then four times multiplies the running
            // value by -1521134295 and adds the next field's hash, in field order. For example,
            // with a type hash of 1 and a null Claro32 (whose hash is 0), the first step gives
            // -1521134295. Later steps overflow and wrap in the default unchecked context. Equal
            // instances hash alike because this uses the same fields and comparers as Equals.
            // Every field can be set, so an instance must not change while it is a key in a
            // hash-based collection.
            return (((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295
                        + EqualityComparer<string>.Default.GetHashCode(_claro32)) * -1521134295
                        + EqualityComparer<string>.Default.GetHashCode(_claro16)) * -1521134295
                        + EqualityComparer<string>.Default.GetHashCode(_oscuro32)) * -1521134295
                        + EqualityComparer<string>.Default.GetHashCode(_oscuro16);
        }

        public override bool Equals(object? obj)
        {
            // Anything that is not a GlyphColors, including null, becomes null through 'as' and so
            // compares unequal.
            return Equals(obj as GlyphColors);
        }

        public bool Equals(GlyphColors? other)
        {
            // The same reference returns true at once. Otherwise other must be non-null, have the
            // same EqualityContract, and match all four fields by ordinal, case-sensitive
            // comparison; two null fields count as equal. Two separate instances built from the
            // same four strings are therefore equal.
            return (object)this == other
                || ((object?)other != null
                    && EqualityContract == other.EqualityContract
                    && EqualityComparer<string>.Default.Equals(_claro32, other._claro32)
                    && EqualityComparer<string>.Default.Equals(_claro16, other._claro16)
                    && EqualityComparer<string>.Default.Equals(_oscuro32, other._oscuro32)
                    && EqualityComparer<string>.Default.Equals(_oscuro16, other._oscuro16));
        }

        /// <summary>
        /// The clone holds the same four string references, so setting a property on one instance
        /// leaves the other unchanged.
        /// </summary>
        public GlyphColors Clone()
        {
            return new GlyphColors(this);
        }

        /// <summary>
        /// Allows var (c32, c16, o32, o16) = colors. The out parameters are in constructor order,
        /// so passing them back to the constructor rebuilds an equal instance.
        /// </summary>
        public void Deconstruct(out string claro32, out string claro16, out string oscuro32, out string oscuro16)
        {
            claro32 = Claro32;
            claro16 = Claro16;
            oscuro32 = Oscuro32;
            oscuro16 = Oscuro16;
        }
    }
}
