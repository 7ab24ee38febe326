namespace GaltaVan.LabAssistant.Report{
	/// <summary>
	/// A vertical position in a report, given as a page index and a y offset on that page.
	/// </summary>
internal struct VerticalPosition {
	private double m_y;
	private int m_indexPage;

	public VerticalPosition(int indexPage, double y) {
		m_indexPage = indexPage;
		m_y = y;
	}

	public int IndexPage {
		get { return m_indexPage; }
	}

	public double Y {
		get { return m_y; }
	}

	/// <summary>
	/// Compares the page first and y only on the same page, e.g. (2, 10) &gt; (1, 500).
	/// </summary>
	public static bool operator >(VerticalPosition op1, VerticalPosition op2) {
		if (op1.m_indexPage != op2.m_indexPage)
			return op1.m_indexPage > op2.m_indexPage;
		return op1.m_y > op2.m_y;
	}

	public static bool operator <(VerticalPosition op1, VerticalPosition op2) {
		if (op1.m_indexPage != op2.m_indexPage)
			return op1.m_indexPage < op2.m_indexPage;
		return op1.m_y < op2.m_y;
	}

	/// <summary>
	/// Adds to y only and never moves to another page, even when the offset passes the page end.
	/// </summary>
	public static VerticalPosition operator +(VerticalPosition op1, double op2) {
		return new VerticalPosition(op1.IndexPage, op1.Y + op2);
	}
}
}
