// Stands in for another installed mod in the example: installed-translations.tsv names SampleMod.dll and
// these literals.
public static class SampleModTexts
{
	public static readonly string[] Texts = { "自动建造", "传送带速度", "Belt speed", "设置" };
}
