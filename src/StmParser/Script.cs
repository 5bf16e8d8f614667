/*
 * Loads script files into labelled statement blocks, rewrites them to a fixed point, runs them
 * from an entry label, and writes or reads a precompiled binary form. A text file is cut into
 * blocks at label lines and after call statements, and blocks are keyed in StatementBlocks by full
 * file path plus label. The public constructor runs InitializeState, then ReadFile, then Optimize.
 * Save needs lib mode and Execute needs it off. Save may pull in more files through LoadedFiles
 * before writing, and Load rebuilds the same dictionary and then optimizes again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace StmParser
{
    public sealed class Script
    {
        internal static System.Globalization.NumberFormatInfo NumberFormat = new System.Globalization.NumberFormatInfo();

        /// <summary>
        /// Full path of the start file, which may end in "#label". Execute() uses it as its default
        /// entry point, and Save takes the main file name from it.
        /// </summary>
        public String read_start_lbl_name;

        /// <summary>
        /// Directory of the start file with no trailing separator. GetRelativePath works from it
        /// when saving and printing. Inside Load, the parameter of the same name hides this field.
        /// </summary>
        internal String main_path;

        /// <summary>
        /// When true, Execute refuses blocks without StartPos, and Optimize may seed its walk with
        /// start blocks only and then drop the blocks it never reaches.
        /// </summary>
        public Boolean start_pos_def = false;

        public MiscData.ExecParams settings;

        public SuppressedIOData SupprIO;

        public OutputHandler OutputSink;

        public SuspendedHandler susp_called;

        public StopHandler stoped;

        /// <summary>
        /// Builds empty state only; no file is read and Optimize is not run.
        /// </summary>
        protected internal Script() { InitializeState(); }

        public void InitializeState()
        {
            // Null becomes "", so later Contains and Remove calls on these strings cannot fail on
            // null.
            if (string.IsNullOrEmpty(read_start_lbl_name)) read_start_lbl_name = "";
            if (string.IsNullOrEmpty(main_path)) main_path = "";
            start_pos_def = false;
            settings.Reset();
            LoadedFiles = new HashSet<string>();
            StatementBlocks = new Dictionary<string, StmBlock>();
            SngDefConsts = new Dictionary<string, object>();
            SngDefNums = new Dictionary<string, Tuple<bool, string>>();
            SingleDefStrings = new Dictionary<string, Tuple<bool, string>>();
        }

        /// <summary>
        /// Full paths of every file already read; ReadFile uses the return value of Add so that no
        /// file is parsed twice. Optimize sets it to null once every block reference is static,
        /// which makes Save skip its file-loading loop.
        /// </summary>
        public HashSet<string> LoadedFiles;
        /// <summary>
        /// Key is FileInfo.FullName plus a label that starts with '#', for example
        /// "C:\s\a.stm#loop". The code before a file's first label is stored under "C:\s\a.stm#".
        /// Unlabelled blocks that follow a call are reached only through next and are never stored
        /// here.
        /// </summary>
        public Dictionary<string, StmBlock> StatementBlocks;

        public static char[] Separators1;
        public static char[] Separators2;
        public static char[] Separators3;
        public static char[] Separators4;
        public static char[] Separators5;
        public static char[] Separators6;
        public static char[] Separators7;
        public static char[] Separators8;
        public static char[] Separators9;
        internal Boolean ReadFile(Object context, String lbl)
        {
            // Anything after the first '#' is a label, so the file is loaded once per full path
            // whatever label was asked for; a second request returns false and reads nothing.
            lbl = lbl.Split(new char[] { '#' })[0];
            if (!LoadedFiles.Add(new FileInfo(lbl).FullName))
            {
                return false;
            }
            // The path is added to LoadedFiles before the existence check, so a missing file
            // throws here and is still recorded as loaded.
            var file = new FileInfo(lbl);
            if (!file.Exists) throw new RefFileNotFound(context, file.FullName);
            var fname = file.FullName;

            var fs = file.OpenRead();
            var reader = new StreamReader(fs);

            // The first nine characters are read as text. If they equal the marker, the rest of
            // the file is the binary form written by Save.
            var header = "!PreComp=";
            var head_buf = new char[header.Length];
            reader.ReadBlock(head_buf, 0, head_buf.Length);
            if (new String(head_buf) == header)
            {
                // The StreamReader has buffered past the header, so the stream is put back just
                // after it before the BinaryReader starts. This relies on each header character
                // being one byte.
                fs.Position = head_buf.Length;
                var bin_reader = new BinaryReader(fs);
                Load(fname, bin_reader);
                fs.Close();
            }
            else
            {
                // The first reader consumed part of the stream into its buffer, so the text path
                // rewinds and uses a new reader.
                fs.Position = 0;
                reader = new StreamReader(fs);
                var text = reader.ReadToEnd();
                // Removing '\r' lets both CRLF and LF files split into the same lines.
                var clean_text = text.Replace("\r", "");
                var lines = clean_text.Split(new char[] { '\n' });
                reader.Close();
                var blk = new StmBlock(this);
                blk.lbl = "#";
                blk.fname = fname;
                // Set after a context-jump statement. Until the next label, lines are ignored, and
                // that label's block is not linked as the fall-through of the previous block.
                var ctx_jmp = false;
                foreach (var line in lines)
                {
                    if (line != "")
                    {
                        var first_word = ExprParser.ExprParser.SmartSplit(line, " ", 2)[0];
                        if (first_word.StartsWith("#"))
                        {
                            // The finished block is stored before a new one starts; a block with
                            // an empty label (made after a call) is left out of the dictionary.
                            if (blk.lbl != "")
                                StatementBlocks.Add(blk.fname + blk.lbl, blk);
                            if (ctx_jmp)
                            {
                                blk.Seal();
                                blk = new StmBlock(this); ctx_jmp = false;
                            }
                            else
                            {
                                blk.Seal();
                                blk.next = new StmBlock(this);
                                blk = blk.next;

                            }
                            blk.lbl = first_word;
                            blk.fname = fname;
                            // Runs after the previous block was stored, so a label repeated in the
                            // same file throws, and so does a label line "#" if it follows code in
                            // that default block.
                            if (StatementBlocks.ContainsKey(blk.fname + blk.lbl)) throw new DuplicateLabelNameException(context, first_word);
                        }
                        else if (first_word != "" & !ctx_jmp)
                        {
                            var words = ExprParser.ExprParser.SmartSplit(line, " ", -1);
                            var stm = StmBase.FromString(blk, line, words);
                            // A line that FromString turns into null adds nothing to the block.
                            if (stm == null) continue;
                            blk.stms.Add(stm);
                            // A call closes the block. The statements after it go into a new
                            // unlabelled block linked through next, where execution continues
                            // after the call.
                            if (stm is ICallOper)
                            {
                                if (blk.lbl != "")
                                    StatementBlocks.Add(blk.fname + blk.lbl, blk);
                                blk.Seal();
                                blk.next = new StmBlock(this);
                                blk = blk.next;
                                blk.lbl = "";
                                blk.fname = fname;
                            }
                            else if (stm is IContextJumpOper)
                                ctx_jmp = true;
                        }
                    }
                }
                // The last block is sealed and stored here because no label line follows it.
                blk.Seal();
                if (blk.lbl != "")
                    StatementBlocks.Add(blk.fname + blk.lbl, blk);
            }
            return true;
        }

        /// <summary>
        /// Each leading "..\" moves p1 up one directory. Example: p1 "C:\a\b" and p2
        /// "..\..\x\f.stm" give "C:\a", then "C:\", and then "C:\x\f.stm". Only the backslash form
        /// of ".." is recognised.
        /// </summary>
        internal static String CombinePaths(String p1, String p2)
        {
            while (p2.StartsWith("..\\"))
            {
                p1 = Path.GetDirectoryName(p1);
                p2 = p2.Remove(0, 3);
            }
            return Path.Combine(p1, p2);
        }

        /// <summary>
        /// Counts the leading segments the two paths share, emits one "..\" for each remaining
        /// segment of p1, then joins the rest of p2 with backslashes. Example: "C:\a\b" and
        /// "C:\a\c\f.stm" share 2 segments, giving "..\c\f.stm".
        /// </summary>
        internal static String GetRelativePath(String p1, String p2)
        {
            var sb = new StringBuilder();
            var parts1 = p1.Split(new char[] { '\\', '/' });
            var parts2 = p2.Split(new char[] { '\\', '/' });
            // Segments are compared with string ==, which is ordinal, so "C:" and "c:" count as
            // different.
            var common = parts1.Zip(parts2, (x, y) => Tuple.Create(x, y)).TakeWhile(AreEqualPair).Count();
            for (int i = parts1.Length - common; i >= 1; i--)
            {
                sb.Append("..\\");
            }
            foreach (var p in parts2.Skip(common))
            {
                sb.Append(p);
                sb.Append("\\");
            }
            // Drops the trailing separator. If the builder is empty (p2 adds nothing beyond the
            // shared part and p1 has no extra segment), setting Length to -1 throws
            // ArgumentOutOfRangeException.
            sb.Length--;
            return sb.ToString();
        }

        public Script(String fname,
            MiscData.ExecParams ep)
        {
            InitializeState();
            settings = ep;
            if (ep.SupprIO) SupprIO = new SuppressedIOData();
            // The "#label" suffix survives GetFullPath and is kept for Execute. ReadFile strips it
            // again itself.
            read_start_lbl_name = Path.GetFullPath(fname);
            if (read_start_lbl_name.Contains("#"))
            {
                main_path = read_start_lbl_name.Remove(read_start_lbl_name.IndexOf('#'));
            }
            else main_path = read_start_lbl_name;
            // Example: "C:\s\main.stm#go" becomes "C:\s\main.stm", then "C:\s".
            main_path = main_path.Remove(main_path.LastIndexOfAny(new[] { '\\', '/' }));
            ReadFile(null, read_start_lbl_name);
            Optimize();
        }
        public void Optimize()
        {
            Boolean optimised = false;
            Boolean need_opt = true;
            Boolean start_only = true;
            var start_blocks = new List<StmBlockRef>();
            // start_only holds the previous pass's need_opt. The loop therefore stops only after
            // two passes in a row end with need_opt false, so one extra pass always follows the
            // first unchanged pass.
            while (need_opt || optimised || start_only)
            {
                start_only = need_opt;
                var seen_blocks = new HashSet<StmBlock>();
                // Seeds the walk with StartPos blocks only when start positions are defined and
                // the refs leaving the start blocks are all static, or on a pass right after a
                // changing one.
                var st_only = start_pos_def && (
                    start_only || optimised || (from a in StatementBlocks.Values
                                                where a.StartPos
                                                from b in a.GetAllFRefs()
                                                select b).All(b => b is StaticStmBlockRef));
                var q = new HashSet<StmBlock>
                    (st_only
                    ? from a in StatementBlocks.Values
                      where a.StartPos
                      select a
                    : StatementBlocks.Values);
                var new_start_blocks = (from a in StatementBlocks.Values
                                        from b in a.GetAllFRefs()
                                        where b is DynamicStmBlockRef
                                        select b).ToList();

                // need_opt is overwritten here. It starts a pass as true only when dynamic
                // references exist and their list differs from the previous pass; the rewrites
                // below can then set it again.
                need_opt = new_start_blocks.Count > 0
                    && !start_blocks.SequenceEqual(new_start_blocks);

                start_blocks = new_start_blocks;

                var to_rem = new List<StmBlock>();

                // With no dynamic references, every ref is static, so the casts below hold. Blocks
                // in q that no other block in q targets by reference or by next are marked for
                // GetBlockChain.
                if (start_blocks.Count == 0)
                {
                    to_rem.AddRange(q);
                    foreach (var a in q)
                    {
                        foreach (StmBlockRef sr in a.GetAllFRefs())
                            to_rem.Remove(((StaticStmBlockRef)sr).bl);
                        to_rem.Remove(a.next);
                    }
                }
                while (q.Count > 0)
                {
                    var a = q.First();
                    q.Remove(a);
                    // Fall-through links can be null, and the walk adds a.next without checking
                    // it. Blocks already seen are skipped, which stops cycles.
                    if (a == null) continue;
                    if (!seen_blocks.Add(a)) continue;
                    var tmp_stms = new List<StmBase>();
                    var to_dr = StmParser_implementation______.StmParser_implementation______.GetBlockChain(a,
                        new List<StmBlock>(),
                        tmp_stms,
                        new List<Int32>(),
                        to_rem.Contains(a));
                    // The chain kind returned by GetBlockChain picks the new fall-through: three
                    // kinds clear next, inf_loop makes the block its own successor, and
                    // not_changed keeps it. The collected statements then replace the block's own.
                    switch (to_dr)
                    {
                        case blt.to_loop:
                        case blt.obs_with_jmp:
                        case blt.obs_without_jmp:
                            a.next = null;
                            break;
                        case blt.inf_loop:
                            a.next = a;
                            break;
                        case blt.not_changed:
                            break;
                    }
                    a.stms = tmp_stms;
                    // In start-only mode the walk grows along static references and next, so
                    // seen_blocks ends up holding the blocks reachable from the start blocks.
                    if (st_only)
                    {
                        var to_mv = from b in a.GetAllFRefs()
                                    let c = b as StaticStmBlockRef
                                    where c != null
                                    select c.bl;
                        foreach (var c in to_mv)
                            q.Add(c);
                        q.Add(a.next);
                    }
                }
                // When every block is seeded, all of them are seen and nothing is removed; only a
                // start-only walk with no dynamic references in what it saw drops the unreached
                // blocks. ToList lets entries be removed while iterating.
                if (!seen_blocks.Any(a => a.GetAllFRefs().Any(b => b is DynamicStmBlockRef)))
                    foreach (var a in StatementBlocks.ToList())
                    {
                        if (!seen_blocks.Contains(a.Value))
                            StatementBlocks.Remove(a.Key);
                    }
                foreach (var a in StatementBlocks.Values)
                {
                    var tmp_ld_expr_stms = (from b in a.stms
                                            let c = b as ExprStm
                                            where c != null
                                            select c).ToList();
                    foreach (var ld_expr_stm in tmp_ld_expr_stms)
                    {
                        var fst_sec = new List<Tuple<StmBase, ExprParser.OptExprWrapper>>();
                        // Collects uses of the assigned variable in later statements of the same
                        // block, stopping at the first statement that overwrites it or a variable
                        // the expression reads. Unless the variable itself is overwritten, other
                        // blocks (after a jump, call, return or the block's end) may still read it.
                        var in_loop = true;
                        foreach (var b in a.stms.SkipWhile(c => c != ld_expr_stm).Skip(1))
                        {
                            fst_sec.AddRange(from c in b.FindVarUsages(ld_expr_stm.vname)
                                             where c != null
                                             select Tuple.Create(b, c));
                            in_loop = !b.DoesRewriteVar(ld_expr_stm.vname);
                            if (!in_loop || ld_expr_stm.Expression.n_vars_names.Concat(ld_expr_stm.Expression.s_vars_names).Concat(ld_expr_stm.Expression.o_vars_names).Any(b.DoesRewriteVar)) break;
                        }

                        // Follows the fall-through chain. Meeting a statement of this block again
                        // (a loop), a null, or a read of the variable marks it as possibly read
                        // elsewhere. A rewrite of the variable ends the search.
                        if (a.next != null)
                        {
                            var stms_set = new HashSet<StmBase>(a.stms);
                            foreach (var b in a.next.EnumrNextStms())
                            {
                                if (!stms_set.Add(b)) break;
                                if (b == null || optimised || b.FindVarUsages(ld_expr_stm.vname).Any(c => c != null))
                                {
                                    in_loop = true;
                                    break;
                                }
                                if (b.DoesRewriteVar(ld_expr_stm.vname)) break;
                            }
                        }
                        var ld_unfx_e = ld_expr_stm.Expression.GetMain().UnFixVarExprs(ld_expr_stm.Expression.n_vars_names, ld_expr_stm.Expression.s_vars_names, ld_expr_stm.Expression.o_vars_names)
                            as ExprParser.OptExprBase;
                        // An assignment that nothing can read is dropped.
                        if (fst_sec.Count == 0)
                        {
                            if (!in_loop)
                            {
                                a.stms.Remove(ld_expr_stm);
                                need_opt = true;
                            }
                            continue;
                        }
                        // Simple expressions are inlined into every use; the assignment is kept if
                        // other blocks may still read it.
                        if (ld_unfx_e is ExprParser.IOptSimpleExpr)
                        {
                            if (!in_loop) a.stms.Remove(ld_expr_stm);
                            foreach (var b in fst_sec)
                                b.Item2.ReplaceVar(ld_expr_stm.vname, ld_unfx_e);
                            need_opt = true;
                        }
                        else if (fst_sec.Count == 1 && !in_loop)
                        {
                            a.stms.Remove(ld_expr_stm);
                            foreach (var b in fst_sec)
                                b.Item2.ReplaceVar(ld_expr_stm.vname, ld_unfx_e);
                            need_opt = true;
                        }
                        else
                        {
                            // Otherwise the assignment is moved to just before its first use,
                            // unless only assignments stand between them (two assignments read by
                            // one statement would otherwise swap places on every pass). The
                            // list is taken from the using statement's block, which can differ
                            // from the assignment's block.
                            var fst_sec_s = fst_sec[0];
                            var fst_stms = fst_sec_s.Item1.Block.stms;
                            var fst_indx = fst_stms.IndexOf(fst_sec_s.Item1);
                            if (fst_stms.Skip(fst_stms.IndexOf(ld_expr_stm) + 1).TakeWhile(c => c != fst_sec_s.Item1).Any(c => !(c is ExprStm)))
                            {
                                fst_stms.Remove(ld_expr_stm);
                                // fst_indx was taken before the removal. When the assignment stood
                                // earlier in the same list, the use has shifted down by one.
                                // Example: [A, X, U] gives fst_indx 2, removing A gives [X, U],
                                // and inserting at 1 gives [X, A, U].
                                fst_stms.Insert(fst_indx - 1, ld_expr_stm);
                                need_opt = true;
                            }
                        }
                    }

                }

            }
            // Once every reference is static, no further file can be named at run time, so Save
            // needs no file list.
            if (StatementBlocks.Values.All(a => a.GetAllFRefs().All(b => b is StaticStmBlockRef)))
                LoadedFiles = null;
            // The rewrites above changed statement lists and next links, so every block is sealed
            // again.
            foreach (var a in StatementBlocks.Values)
            {
                a.Seal();
            }
        }
        public void Execute()
        {
            Execute(read_start_lbl_name);
        }
        public void Execute(String entry_point)
        {
            if (settings.lib_mode) throw new CannotExecInLibModeException(null);
            // A path without a label enters at the file's first block, stored under "path#".
            if (!entry_point.Contains("#")) entry_point += "#";
            // Blocks are keyed by FileInfo.FullName, which can spell the path differently (Mono
            // turns the backslashes of a full path into slashes).
            entry_point = new FileInfo(entry_point.Remove(entry_point.IndexOf('#'))).FullName + entry_point.Substring(entry_point.IndexOf('#'));
            if (!StatementBlocks.ContainsKey(entry_point)) throw new EntryPointNotFoundException(null);
            // The context starts at the entry block. ExecuteNext is then called until it returns
            // false.
            var ec = new ExecutingContext(this, StatementBlocks[entry_point], 10000);
            if (start_pos_def && !ec.curr.StartPos)
                throw new CanOnlyStartFromStartPosException(null);
            while (ec.ExecuteNext()) ;
            // Runs only after a normal finish; an exception from ExecuteNext skips it.
            if (stoped != null)
                stoped();
        }

        public void Save(Stream str)
        {
            if (!settings.lib_mode) throw new CannotSerializeInExecModeException(null);
            // Each dynamic reference is evaluated with empty name sets. When it reduces to an
            // SInputSValue, that file is read too. Passes repeat until one loads nothing new,
            // which ends because ReadFile returns false for known paths. Files read here are not
            // optimized.
            if (LoadedFiles != null)
            {
                Boolean nothing_loaded;
                do
                {
                    nothing_loaded = true;

                    foreach (var a in (from b in StatementBlocks.Values
                                       from c in b.GetAllFRefs()
                                       where c is DynamicStmBlockRef
                                       select ((DynamicStmBlockRef)c).s).ToList())
                    {
                        var res = a.Optimize(new HashSet<String>(), new HashSet<String>());
                        if (res is SInputSValue)
                            if (ReadFile(null, res.res)) nothing_loaded = false;
                    }
                } while (!nothing_loaded);
            }
            // StreamWriter(Stream) writes UTF-8 without a byte order mark, so the marker takes
            // nine bytes, matching the check in ReadFile. Flushing before the BinaryWriter keeps
            // the marker ahead of the binary data.
            var sw = new StreamWriter(str);
            sw.Write("!PreComp=");
            sw.Flush();
            var bw = new BinaryWriter(str);
            // Only the text after the last backslash is kept, without its label. Load compares
            // against this name to recognise the main file.
            var main_fname_s = read_start_lbl_name.Substring(read_start_lbl_name.LastIndexOf('\\') + 1);
            bw.Write(main_fname_s.Contains("#") ? main_fname_s.Remove(main_fname_s.IndexOf('#')) : main_fname_s);
            // Splits each key at its first '#' and groups labels (without '#') by file path. The
            // layout is: main name, group count, then per group a relative path, a block count,
            // and label plus block data for each block.
            var fnms_grps = (from _a in StatementBlocks
                             select Tuple.Create(_a.Key.Split(new char[] { '#' }, 2), _a.Value) into a
                             group Tuple.Create(a.Item1[1], a.Item2) by a.Item1[0])
                             .ToList();
            bw.Write(fnms_grps.Count);
            foreach (var a in fnms_grps)
            {
                bw.Write(GetRelativePath(main_path, a.Key));
                var lst = a.ToList();
                bw.Write(lst.Count);
                foreach (var d in lst)
                {
                    bw.Write(d.Item1);
                    d.Item2.Save(bw);
                }
            }
            // Closes the caller's stream.
            str.Close();
        }

        public void Load(String main_path, BinaryReader br)
        {
            var saved_main_fname = br.ReadString();
            var fname = main_path.Split('\\').Last();
            main_path = Path.GetDirectoryName(main_path);
            for (var b = br.ReadInt32(); b >= 1; b--)
            {
                var fname_is_main = br.ReadString();
                // The entry saved as the main file is mapped to the name of the file now being
                // loaded, so its blocks resolve even after a rename.
                if (fname_is_main == saved_main_fname)
                    fname_is_main = fname;
                fname_is_main = CombinePaths(main_path, fname_is_main);
                // Every block of the group exists before any is read, because each block's Load
                // receives the whole array.
                var sbs_buf = new StmBlock[br.ReadInt32()];
                for (var a = 0; a < sbs_buf.Length; a++)
                    sbs_buf[a] = new StmBlock(this);
                for (var a = 0; a < sbs_buf.Length; a++)
                {
                    sbs_buf[a].fname = fname_is_main;
                    sbs_buf[a].lbl = "#" + br.ReadString();
                    sbs_buf[a].Load(br, sbs_buf);
                }
                for (var a = 0; a < sbs_buf.Length; a++)
                {
                    var tmp_fulllbl = fname_is_main + sbs_buf[a].lbl;
                    // A label already present, whether from text or an earlier group, throws
                    // instead of being overwritten.
                    if (!StatementBlocks.ContainsKey(tmp_fulllbl)) StatementBlocks.Add(tmp_fulllbl, sbs_buf[a]);
                    else throw new DuplicateLabelNameException(null, tmp_fulllbl);
                }
            }
            Optimize();
            
        }

        /// <summary>
        /// Prints each file's stored blocks under a header with its path relative to main_path.
        /// Unlabelled blocks after calls are not in the dictionary and are not listed.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            var fnms_grps = from a in StatementBlocks.Values
                            group a by a.fname;
            foreach (var grp in fnms_grps)
            {
                sb.Append(string.Format(" (file {0})", GetRelativePath(main_path, grp.Key)));
                sb.Append("\n");
                foreach (var b in grp)
                {
                    sb.Append(b.lbl);
                    sb.Append("\n");
                    sb.Append(b.ToString());
                    sb.Append("\n");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Used by GetRelativePath to stop at the first pair of differing segments.
        /// </summary>
        internal protected static Boolean AreEqualPair(Tuple<String, String> a) { return a.Item1 == a.Item2; }

        /// <summary>
        /// Same field as RootPath, so a set through either one changes both.
        /// </summary>
        internal protected String BasePath { get { return main_path; } set { main_path = value; } }

        /// <summary>
        /// These one-line members only wrap block fields, reference type tests, casts and null
        /// checks, and keep no state of their own.
        /// </summary>
        internal protected String GetBlockFileName(StmBlock a) { return a.fname; }

        public Boolean BlockStartsAtPos(StmBlock a) { return a.StartPos; }

        public IEnumerable<StmBlockRef> GetBlockRefs(StmBlock a) { return a.GetAllFRefs(); }

        public Boolean IsStaticRef(StmBlockRef a) { return a is StaticStmBlockRef; }

        public Boolean IsStartBlock(StmBlock a) { return a.StartPos; }

        public IEnumerable<StmBlockRef> GetBlockRefsAll(StmBlock a) { return a.GetAllFRefs(); }

        public Boolean IsDynamicRef(StmBlockRef a) { return a is DynamicStmBlockRef; }

        public StaticStmBlockRef AsStaticRef(StmBlockRef a) { return a as StaticStmBlockRef; }

        public Boolean HasStaticBlock(StaticStmBlockRef a) { return a != null; }

        public StmBlock GetStaticTarget(StaticStmBlockRef a) { return a.bl; }

        public Boolean HasDynamicRef(StmBlock a) { return a.GetAllFRefs().Any(r => r is DynamicStmBlockRef); }

        public ExprStm AsExprStm(StmBase a) { return a as ExprStm; }

        public Boolean IsExprStmPresent(ExprStm a) { return a != null; }

        public Boolean HasUsage(ExprParser.OptExprWrapper a) { return a != null; }

        public Boolean HasUsageWrapper(ExprParser.OptExprWrapper a) { return a != null; }

        public IEnumerable<StmBlockRef> GetBlockRefList(StmBlock a) { return a.GetAllFRefs(); }

        public Boolean IsStaticBlockRef(StmBlockRef a) { return a is StaticStmBlockRef; }

        public string RootPath { get { return main_path; } set { main_path = value; } }

        public Dictionary<string, object> SngDefConsts;
        public Dictionary<string, Tuple<bool, String>> SngDefNums;
        public Dictionary<string, Tuple<bool, string>> SingleDefStrings;
    }
}
