/*
 * Input content types and line modes used by the WebGL input support, each with an explicit
 * integer value.
 */
namespace WebGLSupport {
	public enum ContentType {
		Standard = 0,
		Autocorrected = 1,
		IntegerNumber = 2,
		DecimalNumber = 3,
		Alphanumeric = 4,
		Name = 5,
		EmailAddress = 6,
		Password = 7,
		Pin = 8,
		Custom = 9,
	}

	public enum LineType {
		SingleLine = 0,
		MultiLineSubmit = 1,
		MultiLineNewline = 2,
	}
}
