// Stand-in for the Rysy editor's PaddingField: a separator in an entity's field list.
namespace Rysy.Gui.FieldTypes;

public sealed class PaddingField {
	public string Text { get; }

	public PaddingField(string name, bool flag) {
		Text = name;
	}
}
