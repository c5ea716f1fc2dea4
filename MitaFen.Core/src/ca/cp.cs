/*
 * Holds a block of masked bytes that the static constructor unmasks once, and serves 258 strings
 * cut from it on demand, each through a parameterless accessor. Each accessor checks its own slot
 * in the shared cache array. Only when that slot is still null does it call Decode with a fixed
 * slot index, byte offset and byte length. Decode reads that byte range as UTF-8, stores the
 * result in the slot and returns it. The runtime runs the static constructor before the first
 * access to any static member, so the cache exists and the bytes are unmasked before any accessor
 * reads them. Later calls return the cached string without reading the bytes again.
 */
using System.Runtime.InteropServices;
namespace ca
{
   /// <summary>
   /// The class declares only static fields, so this layout attribute has no instance fields to
   /// arrange. Its CharSet setting only affects marshalled members, and none are declared here.
   /// </summary>
   [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
   internal class cp
   {
       /// <summary>
       /// After the static constructor finishes, this array holds the unmasked bytes that the
       /// accessors slice. The offsets and lengths passed to Decode are byte positions in this
       /// array, not character counts. The field is internal and writable, so assembly code that
       /// replaces or edits it changes what later uncached calls return, while strings already
       /// cached stay as they were.
       /// </summary>
       internal static byte[] data;
       /// <summary>
       /// Has one slot per accessor, indexed 0 to 257 to match the 258-element array made in the
       /// static constructor. A null slot means the string is not decoded yet. A non-null slot is
       /// returned as is, so anything other internal code writes into a slot is what the matching
       /// accessor hands back.
       /// </summary>
       internal static string[] cache;
       /// <summary>
       /// Takes the slot index together with the byte range so that one method serves all
       /// accessors. The caller supplies both, and nothing here checks that the index and the range
       /// belong together.
       /// </summary>
       private static string Decode(int index, int offset, int length)
       {
           // Reads exactly length bytes starting at offset. The range must lie inside data, or
           // GetString throws ArgumentOutOfRangeException and nothing is cached. UTF-8 uses one to
           // four bytes per character, so the resulting string can be shorter than length. A
           // length of zero yields an empty string.
           string text = System.Text.Encoding.UTF8.GetString(data, offset, length);
           // Stores the string before returning it, so the null-coalescing check in the accessor
           // short-circuits on the next call. If two threads reach here for the same slot
           // together, both decode the same bytes and each writes a string of equal content;
           // whichever write lands last stays in the slot.
           cache[index] = text;
           return text;
       }

       /// <summary>
       /// Returns slot 0 if it is filled; otherwise decodes bytes 0 through 30 (offset 0, length
       /// 31). The ?? operator evaluates Decode only when cache[0] is null, so the first call pays
       /// for the conversion and later calls are a single array read.
       /// </summary>
       public static string A() => cache[0] ?? Decode(0, 0, 31);
       /// <summary>
       /// Slot 1 covers 100 bytes starting at 31, the first byte after A()'s range (0 + 31 = 31),
       /// so the two ranges abut. This range ends at 130, just before 131, where B() begins.
       /// </summary>
       public static string a() => cache[1] ?? Decode(1, 31, 100);
       /// <summary>
       /// The offset here follows from the entry before, 31 + 100 = 131, and the next entry starts
       /// at 131 + 24 = 155. Changing one length without moving the later offsets would make
       /// neighbouring strings overlap or leave bytes unread between them.
       /// </summary>
       public static string B() => cache[2] ?? Decode(2, 131, 24);
       /// <summary>
       /// Reads 39 bytes from 155, ending at 193, and C() starts at 194 = 155 + 39.
       /// </summary>
       public static string b() => cache[3] ?? Decode(3, 155, 39);
       public static string C() => cache[4] ?? Decode(4, 194, 9);
       /// <summary>
       /// The length is 0, so Decode returns an empty string and reads no bytes at 203. The empty
       /// string is not null, so after the first call the ?? check returns it from the cache
       /// without decoding again.
       /// </summary>
       public static string c() => cache[5] ?? Decode(5, 203, 0);
       /// <summary>
       /// Shares its start, 203, with the zero-length c() before it. That range is empty, so the
       /// two do not overlap, and this one reads bytes 203 to 210.
       /// </summary>
       public static string D() => cache[6] ?? Decode(6, 203, 8);
       public static string d() => cache[7] ?? Decode(7, 211, 21);
       /// <summary>
       /// A three-byte range can decode to one, two or three characters depending on how many bytes
       /// each UTF-8 character takes. The cache holds whatever that decoding yields.
       /// </summary>
       public static string E() => cache[8] ?? Decode(8, 232, 3);
       public static string e() => cache[9] ?? Decode(9, 235, 5);
       public static string F() => cache[10] ?? Decode(10, 240, 9);
       public static string f() => cache[11] ?? Decode(11, 249, 14);
       public static string G() => cache[12] ?? Decode(12, 263, 14);
       public static string g() => cache[13] ?? Decode(13, 277, 10);
       public static string H() => cache[14] ?? Decode(14, 287, 18);
       public static string h() => cache[15] ?? Decode(15, 305, 16);
       public static string I() => cache[16] ?? Decode(16, 321, 8);
       public static string i() => cache[17] ?? Decode(17, 329, 9);
       /// <summary>
       /// Reads a single byte at 338. A lone byte decodes to one ordinary character only when it is
       /// below 0x80. Otherwise Encoding.UTF8 turns the incomplete sequence into a replacement
       /// character, and that result is cached like any other.
       /// </summary>
       public static string J() => cache[18] ?? Decode(18, 338, 1);
       public static string j() => cache[19] ?? Decode(19, 339, 27);
       public static string K() => cache[20] ?? Decode(20, 366, 1);
       public static string k() => cache[21] ?? Decode(21, 367, 5);
       public static string L() => cache[22] ?? Decode(22, 372, 6);
       public static string l() => cache[23] ?? Decode(23, 378, 1);
       public static string M() => cache[24] ?? Decode(24, 379, 12);
       public static string m() => cache[25] ?? Decode(25, 391, 8);
       public static string N() => cache[26] ?? Decode(26, 399, 4);
       public static string n() => cache[27] ?? Decode(27, 403, 9);
       /// <summary>
       /// Each accessor passes its cache index twice: once in the slot read and once to Decode. If
       /// the two numbers disagreed, the accessor would fill one slot while checking another, and
       /// it would decode again on every call.
       /// </summary>
       public static string O() => cache[28] ?? Decode(28, 412, 20);
       public static string o() => cache[29] ?? Decode(29, 432, 21);
       public static string P() => cache[30] ?? Decode(30, 453, 24);
       public static string p() => cache[31] ?? Decode(31, 477, 9);
       public static string Q() => cache[32] ?? Decode(32, 486, 10);
       /// <summary>
       /// The ?? check tests only whether the reference is null, so any decoded string counts as
       /// filled, even one made of replacement characters. This slot covers bytes 496 to 503.
       /// </summary>
       public static string q() => cache[33] ?? Decode(33, 496, 8);
       public static string R() => cache[34] ?? Decode(34, 504, 7);
       public static string r() => cache[35] ?? Decode(35, 511, 4);
       public static string S() => cache[36] ?? Decode(36, 515, 17);
       public static string s() => cache[37] ?? Decode(37, 532, 7);
       public static string T() => cache[38] ?? Decode(38, 539, 11);
       public static string t() => cache[39] ?? Decode(39, 550, 12);
       public static string U() => cache[40] ?? Decode(40, 562, 13);
       public static string u() => cache[41] ?? Decode(41, 575, 16);
       public static string V() => cache[42] ?? Decode(42, 591, 15);
       public static string v() => cache[43] ?? Decode(43, 606, 13);
       public static string W() => cache[44] ?? Decode(44, 619, 10);
       public static string w() => cache[45] ?? Decode(45, 629, 15);
       public static string X() => cache[46] ?? Decode(46, 644, 17);
       public static string x() => cache[47] ?? Decode(47, 661, 12);
       /// <summary>
       /// Reads 27 bytes from 673, ending at 699, and y() starts at 700.
       /// </summary>
       public static string Y() => cache[48] ?? Decode(48, 673, 27);
       public static string y() => cache[49] ?? Decode(49, 700, 9);
       public static string Z() => cache[50] ?? Decode(50, 709, 4);
       public static string z() => cache[51] ?? Decode(51, 713, 6);
       public static string aA() => cache[52] ?? Decode(52, 719, 10);
       public static string aa() => cache[53] ?? Decode(53, 729, 11);
       public static string aB() => cache[54] ?? Decode(54, 740, 11);
       public static string ab() => cache[55] ?? Decode(55, 751, 9);
       public static string aC() => cache[56] ?? Decode(56, 760, 9);
       public static string ac() => cache[57] ?? Decode(57, 769, 10);
       public static string aD() => cache[58] ?? Decode(58, 779, 17);
       public static string ad() => cache[59] ?? Decode(59, 796, 17);
       public static string aE() => cache[60] ?? Decode(60, 813, 16);
       public static string ae() => cache[61] ?? Decode(61, 829, 12);
       public static string aF() => cache[62] ?? Decode(62, 841, 5);
       public static string af() => cache[63] ?? Decode(63, 846, 5);
       public static string aG() => cache[64] ?? Decode(64, 851, 9);
       public static string ag() => cache[65] ?? Decode(65, 860, 9);
       public static string aH() => cache[66] ?? Decode(66, 869, 9);
       public static string ah() => cache[67] ?? Decode(67, 878, 10);
       public static string aI() => cache[68] ?? Decode(68, 888, 17);
       public static string ai() => cache[69] ?? Decode(69, 905, 15);
       public static string aJ() => cache[70] ?? Decode(70, 920, 14);
       public static string aj() => cache[71] ?? Decode(71, 934, 7);
       public static string aK() => cache[72] ?? Decode(72, 941, 12);
       public static string ak() => cache[73] ?? Decode(73, 953, 10);
       public static string aL() => cache[74] ?? Decode(74, 963, 18);
       public static string al() => cache[75] ?? Decode(75, 981, 6);
       public static string aM() => cache[76] ?? Decode(76, 987, 6);
       public static string am() => cache[77] ?? Decode(77, 993, 9);
       public static string aN() => cache[78] ?? Decode(78, 1002, 9);
       public static string an() => cache[79] ?? Decode(79, 1011, 27);
       public static string aO() => cache[80] ?? Decode(80, 1038, 21);
       public static string ao() => cache[81] ?? Decode(81, 1059, 4);
       /// <summary>
       /// Reads 36 bytes from 1063, running to 1098, and ap() starts at 1099 = 1063 + 36.
       /// </summary>
       public static string aP() => cache[82] ?? Decode(82, 1063, 36);
       public static string ap() => cache[83] ?? Decode(83, 1099, 21);
       public static string aQ() => cache[84] ?? Decode(84, 1120, 33);
       public static string aq() => cache[85] ?? Decode(85, 1153, 16);
       public static string aR() => cache[86] ?? Decode(86, 1169, 8);
       public static string ar() => cache[87] ?? Decode(87, 1177, 9);
       public static string aS() => cache[88] ?? Decode(88, 1186, 7);
       public static string @as() => cache[89] ?? Decode(89, 1193, 8);
       public static string aT() => cache[90] ?? Decode(90, 1201, 8);
       public static string at() => cache[91] ?? Decode(91, 1209, 13);
       public static string aU() => cache[92] ?? Decode(92, 1222, 11);
       public static string au() => cache[93] ?? Decode(93, 1233, 13);
       /// <summary>
       /// Slot 94 reads two bytes at 1246, and slot 95 reads the single byte at 1248. Short entries
       /// sit back to back with no padding between them: 1246 + 2 = 1248, and 1248 + 1 = 1249,
       /// where aW() starts.
       /// </summary>
       public static string aV() => cache[94] ?? Decode(94, 1246, 2);
       public static string av() => cache[95] ?? Decode(95, 1248, 1);
       /// <summary>
       /// Reads 31 bytes, from 1249 to 1279. That is the same length as A() but a different range,
       /// so equal lengths do not mean equal strings.
       /// </summary>
       public static string aW() => cache[96] ?? Decode(96, 1249, 31);
       public static string aw() => cache[97] ?? Decode(97, 1280, 18);
       public static string aX() => cache[98] ?? Decode(98, 1298, 18);
       public static string ax() => cache[99] ?? Decode(99, 1316, 19);
       /// <summary>
       /// Reads 34 bytes from 1335, ending at 1368, and ay() starts at 1369.
       /// </summary>
       public static string aY() => cache[100] ?? Decode(100, 1335, 34);
       public static string ay() => cache[101] ?? Decode(101, 1369, 21);
       public static string aZ() => cache[102] ?? Decode(102, 1390, 15);
       public static string az() => cache[103] ?? Decode(103, 1405, 16);
       /// <summary>
       /// The slot index has passed 100 here while the offset has passed 1400. The index grows by
       /// one per accessor and the offset by the previous entry's length, so no formula turns one
       /// into the other.
       /// </summary>
       public static string BA() => cache[104] ?? Decode(104, 1421, 7);
       public static string Ba() => cache[105] ?? Decode(105, 1428, 12);
       public static string BB() => cache[106] ?? Decode(106, 1440, 12);
       public static string Bb() => cache[107] ?? Decode(107, 1452, 14);
       public static string BC() => cache[108] ?? Decode(108, 1466, 12);
       public static string Bc() => cache[109] ?? Decode(109, 1478, 11);
       public static string BD() => cache[110] ?? Decode(110, 1489, 12);
       public static string Bd() => cache[111] ?? Decode(111, 1501, 7);
       public static string BE() => cache[112] ?? Decode(112, 1508, 10);
       public static string Be() => cache[113] ?? Decode(113, 1518, 13);
       public static string BF() => cache[114] ?? Decode(114, 1531, 10);
       public static string Bf() => cache[115] ?? Decode(115, 1541, 11);
       public static string BG() => cache[116] ?? Decode(116, 1552, 11);
       public static string Bg() => cache[117] ?? Decode(117, 1563, 14);
       public static string BH() => cache[118] ?? Decode(118, 1577, 12);
       public static string Bh() => cache[119] ?? Decode(119, 1589, 10);
       public static string BI() => cache[120] ?? Decode(120, 1599, 12);
       public static string Bi() => cache[121] ?? Decode(121, 1611, 13);
       public static string BJ() => cache[122] ?? Decode(122, 1624, 18);
       public static string Bj() => cache[123] ?? Decode(123, 1642, 20);
       public static string BK() => cache[124] ?? Decode(124, 1662, 10);
       public static string Bk() => cache[125] ?? Decode(125, 1672, 17);
       public static string BL() => cache[126] ?? Decode(126, 1689, 16);
       public static string Bl() => cache[127] ?? Decode(127, 1705, 12);
       /// <summary>
       /// Reads 19 bytes from 1717, ending at 1735, and Bm() starts at 1736.
       /// </summary>
       public static string BM() => cache[128] ?? Decode(128, 1717, 19);
       public static string Bm() => cache[129] ?? Decode(129, 1736, 7);
       public static string BN() => cache[130] ?? Decode(130, 1743, 7);
       public static string Bn() => cache[131] ?? Decode(131, 1750, 7);
       public static string BO() => cache[132] ?? Decode(132, 1757, 9);
       public static string Bo() => cache[133] ?? Decode(133, 1766, 9);
       public static string BP() => cache[134] ?? Decode(134, 1775, 7);
       public static string Bp() => cache[135] ?? Decode(135, 1782, 9);
       public static string BQ() => cache[136] ?? Decode(136, 1791, 9);
       public static string Bq() => cache[137] ?? Decode(137, 1800, 9);
       public static string BR() => cache[138] ?? Decode(138, 1809, 9);
       public static string Br() => cache[139] ?? Decode(139, 1818, 9);
       /// <summary>
       /// From 1791 to 1872, the starts rise by 9 each time (1791, 1800, 1809, and so on) because
       /// each of these entries reads 9 bytes. Changing one length in this run would shift every
       /// following start.
       /// </summary>
       public static string BS() => cache[140] ?? Decode(140, 1827, 9);
       public static string Bs() => cache[141] ?? Decode(141, 1836, 9);
       public static string BT() => cache[142] ?? Decode(142, 1845, 9);
       public static string Bt() => cache[143] ?? Decode(143, 1854, 9);
       public static string BU() => cache[144] ?? Decode(144, 1863, 9);
       public static string Bu() => cache[145] ?? Decode(145, 1872, 9);
       /// <summary>
       /// After the run of 9-byte entries, this one reads 14 bytes from 1881, so Bv() begins at
       /// 1895.
       /// </summary>
       public static string BV() => cache[146] ?? Decode(146, 1881, 14);
       public static string Bv() => cache[147] ?? Decode(147, 1895, 13);
       public static string BW() => cache[148] ?? Decode(148, 1908, 9);
       public static string Bw() => cache[149] ?? Decode(149, 1917, 9);
       public static string BX() => cache[150] ?? Decode(150, 1926, 10);
       public static string Bx() => cache[151] ?? Decode(151, 1936, 13);
       public static string BY() => cache[152] ?? Decode(152, 1949, 14);
       public static string By() => cache[153] ?? Decode(153, 1963, 9);
       public static string BZ() => cache[154] ?? Decode(154, 1972, 9);
       public static string Bz() => cache[155] ?? Decode(155, 1981, 9);
       public static string bA() => cache[156] ?? Decode(156, 1990, 9);
       public static string ba() => cache[157] ?? Decode(157, 1999, 9);
       public static string bB() => cache[158] ?? Decode(158, 2008, 9);
       public static string bb() => cache[159] ?? Decode(159, 2017, 9);
       public static string bC() => cache[160] ?? Decode(160, 2026, 9);
       public static string bc() => cache[161] ?? Decode(161, 2035, 9);
       public static string bD() => cache[162] ?? Decode(162, 2044, 9);
       public static string bd() => cache[163] ?? Decode(163, 2053, 9);
       public static string bE() => cache[164] ?? Decode(164, 2062, 9);
       public static string be() => cache[165] ?? Decode(165, 2071, 9);
       /// <summary>
       /// Reads 18 bytes from 2080, running to 2097, and bf() starts at 2098.
       /// </summary>
       public static string bF() => cache[166] ?? Decode(166, 2080, 18);
       public static string bf() => cache[167] ?? Decode(167, 2098, 7);
       public static string bG() => cache[168] ?? Decode(168, 2105, 11);
       public static string bg() => cache[169] ?? Decode(169, 2116, 18);
       public static string bH() => cache[170] ?? Decode(170, 2134, 13);
       public static string bh() => cache[171] ?? Decode(171, 2147, 17);
       public static string bI() => cache[172] ?? Decode(172, 2164, 12);
       public static string bi() => cache[173] ?? Decode(173, 2176, 9);
       public static string bJ() => cache[174] ?? Decode(174, 2185, 15);
       public static string bj() => cache[175] ?? Decode(175, 2200, 17);
       public static string bK() => cache[176] ?? Decode(176, 2217, 8);
       public static string bk() => cache[177] ?? Decode(177, 2225, 13);
       public static string bL() => cache[178] ?? Decode(178, 2238, 18);
       public static string bl() => cache[179] ?? Decode(179, 2256, 13);
       public static string bM() => cache[180] ?? Decode(180, 2269, 17);
       public static string bm() => cache[181] ?? Decode(181, 2286, 19);
       public static string bN() => cache[182] ?? Decode(182, 2305, 16);
       public static string bn() => cache[183] ?? Decode(183, 2321, 18);
       public static string bO() => cache[184] ?? Decode(184, 2339, 6);
       public static string bo() => cache[185] ?? Decode(185, 2345, 15);
       public static string bP() => cache[186] ?? Decode(186, 2360, 7);
       public static string bp() => cache[187] ?? Decode(187, 2367, 9);
       public static string bQ() => cache[188] ?? Decode(188, 2376, 11);
       public static string bq() => cache[189] ?? Decode(189, 2387, 13);
       public static string bR() => cache[190] ?? Decode(190, 2400, 15);
       public static string br() => cache[191] ?? Decode(191, 2415, 12);
       public static string bS() => cache[192] ?? Decode(192, 2427, 10);
       public static string bs() => cache[193] ?? Decode(193, 2437, 7);
       public static string bT() => cache[194] ?? Decode(194, 2444, 10);
       /// <summary>
       /// Reads 28 bytes, from 2454 to 2481, and bU() starts at 2482.
       /// </summary>
       public static string bt() => cache[195] ?? Decode(195, 2454, 28);
       public static string bU() => cache[196] ?? Decode(196, 2482, 21);
       public static string bu() => cache[197] ?? Decode(197, 2503, 24);
       /// <summary>
       /// Reads 30 bytes from 2527, ending at 2556. The next four entries each read 27 bytes and
       /// start at 2557, 2584, 2611 and 2638, each 27 past the one before.
       /// </summary>
       public static string bV() => cache[198] ?? Decode(198, 2527, 30);
       public static string bv() => cache[199] ?? Decode(199, 2557, 27);
       public static string bW() => cache[200] ?? Decode(200, 2584, 27);
       public static string bw() => cache[201] ?? Decode(201, 2611, 27);
       public static string bX() => cache[202] ?? Decode(202, 2638, 27);
       public static string bx() => cache[203] ?? Decode(203, 2665, 33);
       public static string bY() => cache[204] ?? Decode(204, 2698, 18);
       public static string by() => cache[205] ?? Decode(205, 2716, 27);
       public static string bZ() => cache[206] ?? Decode(206, 2743, 22);
       public static string bz() => cache[207] ?? Decode(207, 2765, 24);
       public static string CA() => cache[208] ?? Decode(208, 2789, 24);
       public static string Ca() => cache[209] ?? Decode(209, 2813, 27);
       /// <summary>
       /// At 42 bytes, this is one of the longer ranges, running from 2840 to 2881 inclusive. The
       /// next entry starts at 2882 = 2840 + 42.
       /// </summary>
       public static string CB() => cache[210] ?? Decode(210, 2840, 42);
       public static string Cb() => cache[211] ?? Decode(211, 2882, 18);
       public static string CC() => cache[212] ?? Decode(212, 2900, 24);
       public static string Cc() => cache[213] ?? Decode(213, 2924, 18);
       public static string CD() => cache[214] ?? Decode(214, 2942, 18);
       public static string Cd() => cache[215] ?? Decode(215, 2960, 18);
       public static string CE() => cache[216] ?? Decode(216, 2978, 24);
       public static string Ce() => cache[217] ?? Decode(217, 3002, 18);
       public static string CF() => cache[218] ?? Decode(218, 3020, 21);
       public static string Cf() => cache[219] ?? Decode(219, 3041, 24);
       public static string CG() => cache[220] ?? Decode(220, 3065, 18);
       public static string Cg() => cache[221] ?? Decode(221, 3083, 24);
       public static string CH() => cache[222] ?? Decode(222, 3107, 24);
       /// <summary>
       /// From 3107 to 3203, the starts rise by 24 (3107, 3131, 3155, 3179, 3203) because each of
       /// these entries reads 24 bytes.
       /// </summary>
       public static string Ch() => cache[223] ?? Decode(223, 3131, 24);
       public static string CI() => cache[224] ?? Decode(224, 3155, 24);
       public static string Ci() => cache[225] ?? Decode(225, 3179, 24);
       public static string CJ() => cache[226] ?? Decode(226, 3203, 24);
       public static string Cj() => cache[227] ?? Decode(227, 3227, 18);
       public static string CK() => cache[228] ?? Decode(228, 3245, 24);
       public static string Ck() => cache[229] ?? Decode(229, 3269, 18);
       public static string CL() => cache[230] ?? Decode(230, 3287, 18);
       public static string Cl() => cache[231] ?? Decode(231, 3305, 24);
       public static string CM() => cache[232] ?? Decode(232, 3329, 27);
       public static string Cm() => cache[233] ?? Decode(233, 3356, 24);
       public static string CN() => cache[234] ?? Decode(234, 3380, 30);
       public static string Cn() => cache[235] ?? Decode(235, 3410, 21);
       public static string CO() => cache[236] ?? Decode(236, 3431, 18);
       /// <summary>
       /// Reads 25 bytes from 3449, ending at 3473, so the next start is 3474 = 3449 + 25.
       /// </summary>
       public static string Co() => cache[237] ?? Decode(237, 3449, 25);
       public static string CP() => cache[238] ?? Decode(238, 3474, 18);
       public static string Cp() => cache[239] ?? Decode(239, 3492, 24);
       /// <summary>
       /// Reads four bytes at 3516, one of the shorter ranges near the end of the table. Cq()
       /// starts at 3520.
       /// </summary>
       public static string CQ() => cache[240] ?? Decode(240, 3516, 4);
       public static string Cq() => cache[241] ?? Decode(241, 3520, 19);
       public static string CR() => cache[242] ?? Decode(242, 3539, 14);
       public static string Cr() => cache[243] ?? Decode(243, 3553, 29);
       public static string CS() => cache[244] ?? Decode(244, 3582, 11);
       public static string Cs() => cache[245] ?? Decode(245, 3593, 10);
       public static string CT() => cache[246] ?? Decode(246, 3603, 14);
       public static string Ct() => cache[247] ?? Decode(247, 3617, 27);
       /// <summary>
       /// Reads 36 bytes from 3644, ending at 3679. Cu() begins at 3680 and reads 33 more, to 3712.
       /// </summary>
       public static string CU() => cache[248] ?? Decode(248, 3644, 36);
       public static string Cu() => cache[249] ?? Decode(249, 3680, 33);
       /// <summary>
       /// Reads 53 bytes, from 3713 through 3765. Among these accessors, only a() reads more.
       /// </summary>
       public static string CV() => cache[250] ?? Decode(250, 3713, 53);
       public static string Cv() => cache[251] ?? Decode(251, 3766, 7);
       /// <summary>
       /// Slot 252 reads one byte at 3773, and slot 253 starts immediately after it at 3774.
       /// </summary>
       public static string CW() => cache[252] ?? Decode(252, 3773, 1);
       public static string Cw() => cache[253] ?? Decode(253, 3774, 7);
       public static string CX() => cache[254] ?? Decode(254, 3781, 6);
       public static string Cx() => cache[255] ?? Decode(255, 3787, 11);
       /// <summary>
       /// Reads two bytes at 3798, and Cy() starts at 3800 = 3798 + 2.
       /// </summary>
       public static string CY() => cache[256] ?? Decode(256, 3798, 2);
       /// <summary>
       /// Slot 257 is the final index of the 258-slot cache. Its range, 3800 to 3805, ends at 3806,
       /// the highest end offset any accessor here requests.
       /// </summary>
       public static string Cy() => cache[257] ?? Decode(257, 3800, 6);

       /// <summary>
       /// The runtime runs this once, before the first access to any static member of the class, so
       /// no accessor can see data before the loop below has unmasked it. If this constructor
       /// threw, every later use of the class would throw TypeInitializationException.
       /// </summary>
       static cp()
       {
           // Sized at 258 to match slots 0 to 257 used by the accessors. An accessor with index
           // 258 would need this size raised, or its cache read would throw
           // IndexOutOfRangeException.
           cache = new string[258];
           // The values written here are masked, not the text bytes themselves. The loop that
           // follows turns each one back using a mask that depends on the byte's position.
           // Inserting or removing a byte therefore shifts the mask for every later position, as
           // well as every later offset.
           data = new byte[]
           {
               209,208,136,223,203,221,223,196,205,205,128,156,134,220,148,216,150,155,220,
               216,202,222,156,128,146,200,129,204,150,202,201,206,241,171,193,237,174,178,
               172,246,178,254,172,161,213,228,229,233,255,187,165,185,229,174,225,177,178,
               212,241,225,182,170,180,238,216,150,196,201,189,155,141,138,135,174,143,133,
               131,199,217,197,129,200,133,213,222,179,157,132,157,134,132,209,203,215,143,
               193,183,231,232,158,167,161,168,162,181,176,224,252,230,188,241,184,246,251,
               156,188,170,190,191,181,183,183,240,236,246,172,226,168,10,86,85,206,132,184,
               201,162,129,198,151,147,195,187,140,192,141,158,220,132,162,218,176,135,214,
               139,157,214,189,155,211,158,129,236,162,158,235,128,175,235,138,149,230,136,
               141,238,135,173,255,171,151,254,180,136,244,179,162,246,173,132,240,128,180,
               243,255,227,141,222,203,139,209,241,135,239,218,2,9,9,16,0,20,15,66,58,17,17,
               26,20,21,6,2,16,2,30,27,27,24,46,62,32,61,38,35,35,98,56,96,8,34,103,121,101,
               118,123,8,56,42,55,124,96,114,127,112,18,36,50,53,33,207,207,233,221,142,146,
               140,129,130,226,214,192,207,203,197,199,214,222,152,132,158,147,156,248,192,
               193,223,195,150,138,148,153,170,220,231,251,229,252,252,236,225,230,206,224,
               235,226,164,184,186,183,184,206,247,241,248,242,229,208,255,228,248,227,180,
               168,202,197,128,128,157,155,131,159,155,205,144,132,136,131,141,139,157,214,
               182,128,135,134,133,176,191,151,148,214,162,208,188,189,167,166,187,186,168,
               169,170,171,164,165,166,230,156,224,233,235,176,168,183,183,244,241,182,174,
               189,189,247,255,180,182,183,190,95,91,6,67,93,64,66,3,75,77,86,64,74,78,64,
               11,88,90,83,23,76,90,95,82,68,86,66,72,24,85,81,83,101,121,109,36,124,106,
               127,121,109,113,101,47,108,116,107,107,52,121,125,127,113,109,121,48,118,118,
               118,112,99,123,96,102,68,1,27,6,0,44,3,3,4,10,7,20,20,6,16,12,21,21,43,28,29,
               11,21,18,28,33,21,16,18,36,0,20,62,62,59,105,115,111,96,109,20,34,44,52,35,
               103,121,101,60,62,57,45,43,45,57,115,36,54,34,34,63,56,58,49,203,223,201,234,
               193,193,216,223,205,207,204,196,212,229,205,203,222,210,214,222,246,222,210,
               217,146,142,144,157,150,245,193,193,254,228,230,169,179,175,160,173,197,230,
               243,245,243,245,225,165,167,187,180,185,223,252,232,244,253,253,217,245,182,
               170,180,185,202,174,144,157,139,129,159,132,141,141,169,133,198,218,196,201,
               218,178,150,138,138,158,146,158,151,186,148,209,203,215,157,155,186,190,188,
               231,186,189,165,170,165,166,178,168,168,183,177,177,244,188,170,176,174,182,
               178,173,167,167,254,162,179,180,187,187,78,74,90,80,71,65,92,88,86,13,82,72,
               65,79,80,122,89,87,81,90,85,86,82,77,71,71,30,92,95,83,80,89,111,98,102,127,
               111,99,101,105,93,96,111,111,114,117,107,105,118,126,106,70,124,118,114,121,
               123,125,119,98,90,118,109,122,31,31,42,6,22,55,76,80,66,79,64,56,70,90,68,73,
               90,44,17,29,10,23,92,64,82,95,80,57,19,30,19,29,62,107,117,105,10,32,47,38,18,
               49,37,55,47,34,51,17,59,41,63,60,42,127,97,125,126,115,3,56,50,50,116,104,138,
               135,136,235,193,215,201,222,130,158,128,141,134,230,202,198,210,212,202,234,
               214,214,218,201,234,147,141,145,154,151,245,219,233,227,231,251,221,231,229,
               235,246,218,160,188,166,203,229,252,245,238,236,220,250,246,232,207,247,224,
               229,253,226,192,251,231,129,152,152,136,141,138,204,208,194,171,168,219,139,
               138,140,141,192,150,149,169,159,145,153,145,182,156,147,154,166,150,134,144,
               164,191,232,244,238,227,236,136,166,164,165,225,251,231,232,229,155,183,183,
               183,185,255,225,253,254,243,145,191,177,187,177,145,79,76,90,76,75,92,12,16,2,
               15,0,114,69,70,72,64,104,90,76,80,81,31,1,29,118,92,83,90,102,86,90,80,102,88,
               124,104,122,106,92,98,113,102,32,60,38,43,36,83,115,104,113,123,114,122,60,32,
               50,63,48,66,117,118,120,112,74,86,72,69,78,38,2,5,7,17,9,21,21,52,7,4,22,30,
               88,68,94,154,216,240,151,251,198,50,2,5,24,94,9,56,32,38,60,59,47,56,54,48,
               165,254,237,161,201,242,179,207,246,189,230,210,186,201,253,181,220,208,177,
               205,208,176,26,36,65,42,6,75,23,27,75,38,45,70,27,9,65,21,53,82,59,17,90,4,10,
               90,14,37,85,62,1,94,51,56,111,47,5,231,225,251,233,104,50,12,105,2,46,99,63,51,
               127,29,29,124,48,38,122,10,50,117,5,25,112,31,2,125,92,110,13,110,84,11,84,
               103,11,122,112,4,86,104,13,102,82,31,67,79,27,91,91,24,66,124,22,102,86,17,97,
               125,46,117,119,46,99,113,42,80,99,36,91,111,32,80,100,35,79,83,62,81,72,55,
               106,88,55,84,106,53,110,93,61,76,186,124,65,77,73,74,88,97,67,90,79,84,82,116,
               77,95,95,108,81,93,74,87,28,0,18,68,95,67,93,68,68,84,105,110,127,96,106,104,
               105,121,56,112,101,117,114,110,106,98,105,112,125,96,124,112,125,111,118,96,
               127,100,100,116,113,56,26,2,11,2,11,29,27,4,6,4,5,21,75,10,1,11,15,22,25,1,23,
               18,9,16,62,22,30,22,2,31,121,127,64,30,38,58,59,63,60,34,48,55,37,37,102,40,54,
               101,51,53,59,54,51,47,48,56,38,54,112,37,62,50,57,48,227,197,222,200,194,198,
               200,141,196,204,206,213,134,212,199,196,214,222,245,208,205,204,213,211,213,
               147,229,248,150,218,209,193,248,226,235,250,199,225,250,236,238,234,228,161,
               211,206,164,232,255,239,234,240,253,165,188,195,177,187,203,161,187,174,245,
               184,140,170,197,175,179,148,218,144,158,184,208,204,223,134,201,131,187,214,
               190,164,133,199,129,212,214,186,158,135,151,155,157,145,234,191,160,172,163,
               170,236,174,173,175,175,179,252,231,144,173,191,182,189,157,187,185,181,179,
               187,167,185,190,184,132,183,189,79,70,73,127,75,93,95,68,77,77,0,28,6,11,4,
               108,94,27,5,25,18,31,108,92,94,86,68,69,83,23,9,21,38,43,76,108,125,100,120,
               98,114,35,61,33,42,39,66,106,116,111,75,122,127,115,121,61,47,51,60,49,91,114,
               96,103,3,8,27,73,83,79,8,12,16,8,77,14,20,6,10,2,31,47,16,28,19,26,44,28,30,
               22,4,5,19,35,17,13,62,107,117,105,98,111,1,56,54,38,36,97,123,103,104,101,30,
               50,43,56,60,51,57,57,114,110,112,125,118,7,53,59,207,199,136,148,142,131,140,
               239,205,209,196,196,212,135,153,133,150,155,249,218,221,218,210,201,146,142,
               144,157,150,246,192,193,239,229,252,224,225,225,172,176,162,175,160,194,233,
               233,240,247,245,247,184,164,190,179,188,213,253,229,245,227,182,170,180,185,
               202,187,154,140,157,156,137,137,194,222,192,205,198,180,129,137,159,152,140,
               156,154,223,193,221,222,211,179,158,152,131,134,154,166,137,167,187,170,170,
               190,237,255,227,236,225,130,174,183,164,184,183,189,189,157,176,178,169,160,
               188,188,241,235,247,248,245,122,68,88,92,94,15,17,13,14,3,115,85,84,72,74,66,
               120,84,74,93,91,77,28,0,18,31,16,98,90,94,80,80,120,95,122,104,109,100,44,48,
               34,47,32,82,99,100,112,108,117,117,56,36,62,51,60,78,119,127,117,114,98,114,
               112,87,5,25,12,12,28,79,81,77,65,37,82,39,84,33,86,70,56,75,58,73,60,79,95,74,
               66,68,64,70,70,84,48,76,122,123,120,121,126,127,111,121,119,5,6,7,0,1,2,102,
               28,29,97,29,106,109,127,31,98,98,17,96,23,102,21,118,238,155,155,235,156,151,
               157,149,129,230,144,149,228,149,224,148,143,152,251,137,141,138,142,137,131,
               133,147,131,142,241,242,243,204,205,206,170,191,183,189,204,179,194,177,192,
               165,193,194,180,169,170,171,168,173,188,164,173,212,213,214,215,208,209,183,
               211,172,216,208,218,214,220,212,206,219,209,208,209,214,215,212,213,217,185,
               200,191,184,198,184,201,192,183,149,130,157,131,155,133,154,170,164,172,186,
               187,169,143,163,160,171,166,180,168,177,171,190,251,229,249,242,255,159,188,
               160,183,240,236,246,251,244,129,79,83,92,9,19,15,0,13,100,76,67,84,85,7,25,5,
               22,27,107,78,87,75,95,85,125,93,16,12,22,27,20,102,125,98,124,106,102,64,106,
               107,34,62,32,34,64,65,53,53,43,43,41,41,61,89,90,44,42,34,40,32,46,52,82,83,89,
               91,91,89,93,95,79,43,36,37,82,39,84,33,86,70,60,61,65,64,71,70,69,68,81,53,54,
               67,66,69,64,71,126,104,14,15,122,126,120,124,118,114,99,7,0,116,112,118,106,
               105,27,122,24,25,106,101,102,96,98,104,117,17,18,17,235,146,154,156,155,140,
               234,235,228,229,225,231,145,151,135,227,252,249,128,143,135,140,140,158,244,
               245,132,133,130,131,128,129,221,226,230,237,225,248,220,255,231,240,229,239,
               242,230,240,236,245,245,211,240,240,251,188,160,178,191,176,194,255,237,253,
               251,141,203,213,201,194,207,175,140,140,177,133,146,143,157,129,164,136,158,
               153,217,195,223,208,221,177,146,158,162,149,150,152,144,234,246,232,158,167,
               161,168,162,181,143,161,184,169,178,176,150,174,186,172,188,242,255,147,173,
               179,176,185,165,175,247,233,245,127,66,101,76,90,93,69,78,81,115,65,79,67,75,
               116,68,94,95,81,87,89,31,1,29,30,19,119,67,89,66,68,101,107,111,108,96,96,104,
               44,48,34,47,32,70,103,119,36,56,58,55,56,74,115,126,112,113,85,114,96,49,43,55,
               56,53,41,4,6,29,28,0,0,37,7,10,7,9,18,71,89,69,86,91,49,26,17,17,47,20,8,22,80,
               76,86,91,84,61,47,42,44,44,60,7,41,36,37,43,52,97,123,103,104,101,9,56,42,54,
               50,51,62,60,32,4,57,53,34,63,116,104,138,135,136,249,207,193,201,193,240,194,
               196,200,211,212,132,152,154,151,152,250,209,209,200,207,221,223,226,208,210,
               222,193,198,170,182,168,110,36,24,105,2,33,212,233,229,225,226,240,213,246,
               250,251,252,243,250,242,233,221,227,245,255,182,170,180,185,202,187,135,154,
               139,207,209,205,206,195,176,136,136,137,129,129,218,198,216,213,222,190,137,
               137,157,187,153,149,147,215,201,213,35,112,80,33,96,107,41,122,103,39,125,93,
               35,75,126,44,95,86,63,100,112,59,100,103,53,122,106,134,185,165,191,166,90,74,
               75,76,93,120,69,67,70,76,87,82,110,70,74,65,106,90,86,92,82,76,126,92,81,88,87,
               67,89,66,90,81,88,110,105,109,111,109,101,97,107,119,121,87,99,117,119,108,
               117,117,253,174,187,251,161,129,247,159,170,244,158,128,252,180,194,141,255,
               201,136,250,228,132,255,193,134,252,217,130,244,221,147,226,252,156,251,204,
               155,206,201,149,231,209,144,226,252,156,215,233,174,212,241,170,220,245,171,
               218,196,164,195,244,163,246,225,190,245,193,187,195,244,184,236,249,183,223,
               249,178,228,218,67,40,0,77,21,25,73,21,33,70,17,33,67,23,30,64,21,3,94,46,30,
               89,41,53,251,221,198,208,218,222,208,149,237,249,233,235,174,252,248,228,225,
               232,160,231,243,233,231,241,243,244,246,126,52,8,121,18,49,116,4,42,115,47,23,
               115,98,125,15,85,71,9,120,83,4,116,64,7,115,111,1,85,117,18,123,81,26,68,74,27,
               99,117,22,101,72,31,90,69,47,118,93,47,89,111,42,88,74,36,85,77,47,90,102,32,
               119,76,60,100,77,57,84,75,53,121,71,52,89,116,49,101,144,206,135,145,200,184,
               140,203,183,171,200,143,152,192,153,139,220,154,155,221,131,178,218,170,146,
               213,165,185,222,150,156,210,145,147,225,178,150,231,162,169,230,188,161,231,
               135,168,237,164,175,253,143,185,248,138,148,251,155,186,245,160,131,255,181,
               189,141,240,240,73,39,43,76,133,221,228,137,244,217,143,197,205,157,224,224,
               158,229,238,154,243,213,154,209,200,145,236,218,147,221,235,174,220,198,166,
               216,227,165,216,216,167,210,241,172,240,237,189,207,239,183,200,232,187,197,
               243,182,196,222,177,219,197,77,15,18,79,38,57,75,56,46,74,61,3,67,40,38,67,47,
               11,94,46,30,89,41,53,86,11,61,87,34,24,82,57,11,108,18,13,103,10,1,106,63,45,
               103,8,14,97,24,41,124,19,14,127,44,62,122,1,27,118,39,52,114,42,8,112,102,81,
               14,96,101,7,105,120,11,102,109,6,91,73,2,114,90,29,109,113,22,81,66,26,79,93,
               25,108,84,17,105,74,45,119,97,47,90,113,42,90,98,37,85,73,47,83,106,34,65,67,
               60,100,83,56,97,115,52,68,112,55,67,95,61,65,132,204,179,177,201,147,133,203,
               182,157,198,182,134,193,177,173,220,128,162,209,131,145,213,189,173,214,138,
               151,208,160,148,211,159,131,238,168,130,230,145,175,235,151,144,228,138,145,
               225,185,160,254,162,191,248,136,188,251,135,155,246,156,131,255,154,162,142,
               209,198,140,212,201,138,250,194,133,245,233,128,207,197,131,241,228,48,61,44,
               153,221,222,150,206,253,151,225,215,146,224,194,173,194,218,171,192,218,164,
               218,241,166,203,208,161,229,230,190,230,213,191,201,255,186,200,218,186,200,
               227,176,221,194,179,11,8,76,20,35,73,59,13,68,54,40,73,33,13,65,47,18,82,34,41,
               86,40,51,91,37,5,89,38,2,81,35,21,108,30,0,111,7,38,105,60,23,102,5,36,99,8,39,
               98,33,10,125,55,4,121,11,61,116,6,24,120,52,19,124,59,84,2,114,121,6,120,99,11,
               117,85,9,118,82,1,115,69,28,110,112,28,73,90,24,64,110,22,124,75,31,119,123,
               19,82,69,45,115,104,41,91,109,36,86,72,36,78,64,34,72,120,62,80,78,54,126,116,
               53,124,109,55,108,120,49,67,117,204,190,160,193,175,181,203,169,132,198,166,
               164,195,137,157,204,145,163,221,131,152,217,171,157,212,166,184,212,190,160,
               220,148,162,227,175,155,235,181,170,235,149,163,230,148,142,224,191,148,255,
               181,130,253,163,146,251,160,188,246,159,147,240,130,164,243,253,203,142,252,
               230,137,253,235,132,247,222,133,219,234,131,216,212,157,239,217,152,234,244,
               149,197,238,151,215,205,145,219,225,174,245,195,175,217,239,170,216,202,171,
               247,220,161,225,255,160,197,225,189,222,216,184,213,213,180,207,252,183,193,
               247,178,192,34,76,51,17,75,0,21,73,31,46,71,28,8,65,44,51,95,59,6,81,25,45,90,
               42,18,85,37,57,95,35,26,82,17,19,109,9,48,105,26,17,106,36,18,100,60,33,98,18,
               58,125,13,17,123,40,57,121,47,15,117,29,44,115,41,24,13,86,70,15,102,121,11,81,
               75,5,116,95,0,112,68,3,111,115,29,78,91,27,65,97,23,127,74,20,121,117,18,96,
               122,45,95,105,40,90,68,42,104,84,37,78,101,34,75,71,60,78,104,63,73,127,58,72,
               90,154,190,167,183,187,189,177,10,67,73,71,74,15,91,95,75,80,84,1,74,70,93,74,
               79,79,208,152,150,216,167,165,219,182,189,214,139,153,210,162,170,237,157,129,
               230,174,164,234,153,155,231,186,151,226,170,159,254,166,149,254,163,177,250,
               138,178,245,133,153,56,99,121,101,47,19,28,12,0,28,5,2,12,55,15,14,10,5,5,23,
               42,18,22,60,6,11,25,19,1,26,31,31,63,19,84,72,106,28,39,59,37,60,60,44,33,38,
               20,46,41,43,38,36,40,30,54,45,44,38,19,43,55,33,34,56,50,50,120,117,226,194,
               204,205,203,193,140,144,130,143,128,238,212,195,193,215,154,134,152,149,158,
               239,208,220,209,214,221,212,216,195,148,136,170,110,56,6,103,12,36,105,57,53,
               105,35,2,111,42,59,114,53,40,124,35,10,122,10,50,117,5,25,115,39,27,124,105,
               67,12,82,88,6,78,105,10,77,94,4,86,93,1,74,66,29,112,111,26,66,113,26,79,93,22,
               102,86,17,97,125,47,123,71,32,77,103,40,118,116,42,98,69,46,105,122,32,74,99,
               49,64,90,58,89,110,53,96,107,55,65,119,50,64,162,206,184,164,201,136,156,196,
               190,163,196,153,156,7,21,199,186,168,12,1,30,219,132,151,215,158,167,214,154,
               145,219,137,134,239,176,132,230,140,177,232,142,134,229,145,173,225,137,167,
               242,186,148,250,158,157,60,248,155,188,246,141,186,55,103,118,24,14,13,7,84,
               27,13,31,5,6,20,22,9,21,15,22,10,26,27,28,55,27,21,25,27,29,0,4,2,89
           };

           // Walks the whole array once, in place, so afterwards data holds only unmasked bytes.
           // Running the loop a second time would restore the stored values, because XOR with the
           // same value undoes itself.
           for (int index = 0; index < data.Length; index++)
           {
               // The mask for a position is its index XOR 0xAA. The byte cast keeps only the low
               // eight bits, so the mask repeats every 256 positions. For position 300, the low
               // byte is 44 (300 − 256), and 44 XOR 170 gives 134, so the stored byte there is
               // XORed with 134.
               data[index] = (byte)(data[index] ^ index ^ 0xAA);
           }
       }
   }
}
