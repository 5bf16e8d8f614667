using System.IO;
using StmParser;
using Xunit;

namespace SAC.Tests
{
	public class InputTests
	{
		const string Script = "KeyD 65\nGetKey 65 a\nKeyU 65\nGetKey 65 b\nGetKeyTrigger 66 t0\nKeyP 66\nGetKeyTrigger 66 t1\nk=66\nKey k 3\nGetKeyTrigger k t2\n"
			+ "MousePos 10 20\nGetMousePos x y\nMouseD 1\nGetKey 1 m\nm2=1\nMouse m2 2\nGetKey 1 m3\n"
			+ "Output Str(a)+Str(b)+\" \"+Str(t1-t0)+Str(t2-t0)+\" \"+Str(x)+\",\"+Str(y)+\" \"+Str(m)+Str(m3)";

		[Fact]
		public void SuppressedKeysAndMouseActOnTheScriptsOwnState()
		{
			var path = Path.Combine(Sac.Dir("main.sac", Script), "main.sac");
			var scr = new Script(path, Sac.Supr);
			var res = new System.Collections.Generic.List<string>();
			scr.OutputSink += res.Add;
			scr.Execute();
			Assert.Equal(new[] { "10 10 10,20 10" }, res);
			Assert.Equal(10, scr.SupprIO.MouseX);
		}

		[Fact]
		public void KeysAndMouseGoThroughUser32()
		{
			Assert.Equal(new[] { "10 10 10,20 10" }, Sac.Lines(Script));
		}

		[Fact]
		public void RejectsUnknownKeysButtonsAndActions()
		{
			Assert.Throws<InvalidKeyCodeException>(() => Sac.Lines("KeyD 300"));
			Assert.Throws<InvalidKeyCodeException>(() => Sac.Lines("k=300\nKeyD k"));
			Assert.Throws<InvalidMouseKeyCodeException>(() => Sac.Lines("MouseD 3"));
			Assert.Throws<InvalidKeyActionException>(() => Sac.Lines("Key 65 4"));
		}
	}
}
