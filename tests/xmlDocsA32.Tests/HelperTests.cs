/*
 * Pins the helper behaviour: a bounded copy into a char buffer, message boxes raised from string
 * and pointer text and closed by a watcher thread, cell addresses converted both ways, and format
 * strings sorted into date, time or neither.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class HelperTests
{
	[Fact]
	public unsafe void CopiesStringIntoCharBuffer()
	{
		char* buffer = stackalloc char[6];
		buffer[5] = 'x';
		// With length 5 only four characters are copied and a terminator follows, so new string
		// stops there and the sixth slot keeps its marker.
		Module1.stringtochar("worksheet", buffer, 5);
		Assert.Equal("work", new string(buffer));
		Assert.Equal('x', buffer[5]);
	}

	[Fact]
	public unsafe void AlertShowsMessageBox()
	{
		Assert.True(ShownAndClosed(() => Module1.alert("From a string")));
		fixed (char* text = "From a char buffer")
		{
			char* str = text;
			Assert.True(ShownAndClosed(() => Module1.alert(str)));
		}
	}

	// Shows a box through the code and closes it from another thread; true when it appeared.
	private static bool ShownAndClosed(Action show)
	{
		bool shown = false;
		Thread closer = new Thread(() =>
		{
			// Polls up to 200 times at 50 ms, about ten seconds, and closes the box through Invoke
			// on its own thread.
			for (int i = 0; i < 200 && Application.OpenForms.Count == 0; i++) Thread.Sleep(50);
			if (Application.OpenForms.Count > 0)
			{
				Form box = Application.OpenForms[0];
				box.Invoke(new Action(box.Close));
				shown = true;
			}
		});
		closer.Start();
		show();
		closer.Join();
		return shown;
	}

	[Fact]
	public unsafe void ConvertsCellAddresses()
	{
		int row, column;
		// Lowercase is accepted; AB gives 1*26+2 = 28, and the row stays 1-based.
		Module1.ConvertCellAddress("ab12", &row, &column);
		Assert.Equal(12, row);
		Assert.Equal(28, column);

		string address;
		// The reverse takes 0-based indices: 27 is AB, and 702, past the 26 single-letter and 676
		// double-letter columns, is AAA.
		Module1.ConvertToCellAddress(11, 27, &address);
		Assert.Equal("AB12", address);
		Module1.ConvertToCellAddress(0, 702, &address);
		Assert.Equal("AAA1", address);
	}

	[Fact]
	public void TellsDateAndTimeFormats()
	{
		Assert.True(Module1.IsDateFormatString("dd/mm/yyyy"));
		Assert.False(Module1.IsTimeFormatString("dd/mm/yyyy"));
		Assert.True(Module1.IsTimeFormatString("hh:mm:ss"));
		Assert.False(Module1.IsDateFormatString("hh:mm:ss"));
		Assert.False(Module1.IsDateFormatString("#,##0.00"));
		Assert.False(Module1.IsTimeFormatString("#,##0.00"));
	}
}
