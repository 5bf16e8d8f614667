using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections;
using ExprParser;
using PABCExtension;
using PABCSystem;

namespace StmParser
{
    // File Contexts
    
    public abstract class FileContextArea
    {
        /// <summary>
        /// Is used for debug purposes
        /// </summary>
        public string debug_name = "";
        /// <summary>
        /// Всегда непустой
        /// </summary>
        public abstract IList<FileContextArea> GetSubAreas();
    }
    
    /// <summary>
    /// A contiguous range of lines in one file, tied to one block; the leaf of the context-area
    /// tree.
    /// </summary>
    public sealed class SimpleFileContextArea: FileContextArea
    {
        public string fname = "";
        /// <remarks>Both StartLine and EndLine are recorded as "number of line counting from 0".</remarks>
        public int StartLine, EndLine;
        public StmBlock Block;
        /// <summary>Column of beginning of area. Only acceptable for !fref processing.</summary>
        public int left;
        /// <summary>The context of the expression that the current context area refers to.</summary>
        public ExprContextArea ExprContext;

        public override IList<FileContextArea> GetSubAreas()
        {
            return new FileContextArea[]{this};
        }
        
        /// <summary>
        /// Flattens a tree of areas into its leaves, depth first; a simple area yields only itself
        /// because its GetSubAreas returns itself.
        /// </summary>
        public static IEnumerable<SimpleFileContextArea> GetAllSimpleAreas(FileContextArea a)
        {
            return a.GetSubAreas().SelectMany(sa=>sa is SimpleFileContextArea ? PABCSystem.PABCSystem.Seq((sa as SimpleFileContextArea)) : GetAllSimpleAreas(sa));
        }
        
        /// <summary>
        /// Merges a2 into a1 only when both are plain line ranges (left 0, no expression context)
        /// in the same file and block that overlap or touch. Lines 3-5 and 6-8 merge into 3-8, but
        /// 3-5 and 7-8 do not.
        /// </summary>
        public static bool TryCombine(ref SimpleFileContextArea a1, SimpleFileContextArea a2)
        {
            // The line test checks whether an end of a1 lies within a2 widened by one line, or a2
            // lies within a1. a1 must be replaced by a new object rather than mutated; callers may
            // still hold the old one.
            bool Result = a1.fname == a2.fname
                && a1.Block == a2.Block
                && a1.left == 0
                && a2.left == 0
                && a1.ExprContext == null
                && a2.ExprContext == null
                && (a1.StartLine >= a2.StartLine - 1 && a1.StartLine <= a2.EndLine + 1 || a1.EndLine >= a2.StartLine - 1 && a1.EndLine <= a2.EndLine + 1 || a2.StartLine >= a1.StartLine && a2.EndLine <= a1.EndLine);
                

            // The merged area keeps a1's block; left and ExprContext take their defaults, which
            // the checks above already required.
            if (Result) 
                a1 = new SimpleFileContextArea(a1.fname, PABCSystem.PABCSystem.Min(a1.StartLine,a2.StartLine),PABCSystem.PABCSystem.Max(a1.EndLine,a2.EndLine),
                    a1.Block, debug_name:
                    new []{a1.debug_name,a2.debug_name}.Where(a=>a != "").JoinIntoString("+"));

                
            return Result;
        }
        
        public SimpleFileContextArea(string fname, int l1, int l2, StmBlock bl, int left = 0, ExprContextArea ExprContext = null, string debug_name = "")
        {
            this.fname = fname;
            this.StartLine = l1;
            this.EndLine = l2;
            this.Block = bl;
            this.left = left;
            this.ExprContext = ExprContext;
            this.debug_name = debug_name;
        }
    }
    
    public sealed class ComplexFileContextArea: FileContextArea
    {
        public IList<FileContextArea> SubAreas;
        
        public override IList<FileContextArea> GetSubAreas()
        {
            return this.SubAreas;
        }

        /// <summary>
        /// Flattens all given areas into leaves and merges them pairwise until no pair merges; a
        /// single survivor is returned as is, otherwise the leaves are wrapped in a complex area.
        /// </summary>
        public static FileContextArea Combine(string debug_name, params FileContextArea[] a)
        {
            FileContextArea Result;
            var t = new List<SimpleFileContextArea>(a.SelectMany(SimpleFileContextArea.GetAllSimpleAreas));
            // Leaf names are cleared so merged names do not pile up; the combined name goes only
            // on the result.
            t.ForEach(x=>x.debug_name = "");
            while(TryCombine())
                {}
            // With no areas passed, t is empty and the result is a complex area with no sub-areas,
            // even though GetSubAreas is described as never empty.
            if (t.Count == 1)
            {
                Result = t[0];
                Result.debug_name = debug_name;
            }
            else
                Result = new ComplexFileContextArea{SubAreas = t.ConvertAll(x=>(FileContextArea)x), debug_name = debug_name};

            // Merges the first pair it finds and restarts, because RemoveAt shifts indices.
            // Scanning j from the end keeps each removal after index i.
            bool TryCombine()
            {
                for (int i = t.Count - 2; i >= 0; i--)
                    for (int j = t.Count - 1; j >= i + 1; j--)
                    {
                        var t2 = t[i];
                        if (SimpleFileContextArea.TryCombine(ref t2, t[j]))
                        {
                            t[i] = t2;
                            t.RemoveAt(j);
                            return true;
                        }
                    }
                return false;
            }
            return Result;
        }
        public static FileContextArea Combine(params FileContextArea[] a)
        {
            return Combine(a.Select(x=>x.debug_name).Where(x=>x != "").JoinIntoString("+"), a);
        }

    }
    
    /// <summary>
    /// The part of an expression that a file context area points into.
    /// </summary>
    public sealed class ExprContextArea
    {
    }
    
    /// <summary>
    /// Pairs an optimized expression with the source area it was parsed from, for error reporting.
    /// </summary>
    public sealed class ContextedExpr
    {
        internal OptExprBase expr;
        internal SimpleFileContextArea context;
    }
    
    
}
