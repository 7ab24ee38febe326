/*
 * Drop-down list that shows data symbols instead of text and lets callers read or set the chosen
 * symbol type. The constructor fills it with entries for types 1 through 6. OnMeasureItem sizes
 * the rows from the symbol size plus margins, and OnDrawItem paints each entry's symbol centred in
 * its row. SelectedSymbolType converts between the selection and a symbol type.
 */
using System;
using GaltaVan.Drawing;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using GaltaVan.UI.Plots;

namespace GaltaVan.LabAssistant.Report.Graph
{	
	[System.ComponentModel.Designer(typeof(SymbolComboBox.Designer))] 
	public class SymbolComboBox : ComboBox
	{
		/// <summary>
		/// Symbol edge length in pixels; the margins are added on both sides, so a row measures
		/// 6+2*4=14 high and 6+2*8=22 wide.
		/// </summary>
		private const int SymbolSize = 6;
		private const int VerticalMargin = 4;
		private const int HorizontalMargin = 8;
	
		static SymbolComboBox()
		{
		}

		/// <summary>
		/// Passes the property list to the base designer unchanged.
		/// </summary>
		internal class Designer : System.Windows.Forms.Design.ControlDesigner
		{
			protected override void PreFilterProperties( System.Collections.IDictionary properties ) 
			{
				base.PreFilterProperties (properties);
				
			}
		}
		

		public SymbolComboBox()
		{
			
			// Owner drawing is required because entries are painted as symbols, and DropDownList
			// keeps users from typing values that match no entry.
			DrawMode = DrawMode.OwnerDrawFixed;
			DropDownStyle = ComboBoxStyle.DropDownList;
			
			ArrayList l = new ArrayList();
			l.Add( new SymbolEntry( 1 ) );
			l.Add( new SymbolEntry( 2 ) );
			l.Add( new SymbolEntry( 3 ) );
			l.Add( new SymbolEntry( 4 ) );
			l.Add( new SymbolEntry( 5 ) );
			l.Add( new SymbolEntry( 6 ) );
			
			SymbolEntry[] sa = new SymbolEntry[l.Count];
			l.CopyTo(sa);

			Items.AddRange(sa);		
		}


		/// <summary>
		/// Pairs a symbol type with one DataSymbol built once and reused for every paint of that
		/// row.
		/// </summary>
		private class SymbolEntry
		{
			internal int type;
			private DataSymbol dataSymbol;			
			internal SymbolEntry( int type )
			{
				this.type = type;
				this.dataSymbol = new DataSymbol( type,
					new Size(SymbolSize,SymbolSize),
					new PenDescr(Color.Black, 0, GraphicsUnit.Millimeter)
					);
			}
			
			internal DataSymbol Symbol
			{
				get { return dataSymbol; }
			}

			/// <summary>
			/// Never shown, because the combo box paints its rows itself.
			/// </summary>
			public override string ToString()
			{
				return "Not supposed to be visible";
			}
		}


		protected override void OnMeasureItem(MeasureItemEventArgs e) 
		{
			base.OnMeasureItem (e);
			
			int pos = e.Index;
			// An index below zero falls back to the first entry for measuring.
			if( pos < 0 )
				pos = 0;	// When the list is created

			SymbolEntry si = (SymbolEntry) Items[pos];
			
			e.ItemHeight = (int) si.Symbol.Size.Height + 2*VerticalMargin;
			e.ItemWidth  = (int) si.Symbol.Size.Width  + 2*HorizontalMargin;
		}

		protected override void OnDrawItem(DrawItemEventArgs e)
		{
			base.OnDrawItem (e);
			
			Graphics g = e.Graphics;

			Color color = ForeColor;
			// The selected state uses the highlight text colour. The disabled check below comes
			// later, so it wins over the selection.
			if( (e.State & DrawItemState.Selected) != 0 )
				color = SystemPens.HighlightText.Color;

			Brush backgroundBrush;
			if( (e.State & DrawItemState.Disabled) != 0 )
			{
				backgroundBrush = SystemBrushes.Control;
				color = SystemPens.GrayText.Color;
			}
			else
			{
				backgroundBrush = new SolidBrush(e.BackColor);
			}
			
			PenDescr pen = new PenDescr( color, 0, GraphicsUnit.Millimeter );

			g.FillRectangle( backgroundBrush, e.Bounds );
			
			if( (e.State & DrawItemState.Focus) != 0 )
				e.DrawFocusRectangle();
					
			// The symbol is centred in the row minus the left margin. For bounds X=0 and
			// Width=100, x=8 and w=92, giving a centre at 54.
			int x = e.Bounds.X + HorizontalMargin;
			int y = e.Bounds.Y;
			int w = e.Bounds.Width - HorizontalMargin;					
			int h = e.Bounds.Height;
					
			int pos = e.Index;

			if( pos >= 0 )
			{
				SymbolEntry si = (SymbolEntry) Items[pos];
		
				HybridGraphics hg = new HybridGraphics( g, GraphicsType.Normal );
				
				// The pen is set on the shared symbol before each draw, because the colour depends
				// on the row's current state.
				si.Symbol.setPen(pen);
				si.Symbol.initGraphics(hg, GraphicsScale.FromPixel(96.0F));		
				
				si.Symbol.draw(hg, (float) (x+w*.5F), (float) (y+h*.5F)); 
								
				hg.Dispose(); 
			}
			
		}

		protected override void OnSelectedIndexChanged(EventArgs e) 
		{			
			base.OnSelectedIndexChanged (e);
		}

		protected override void OnDropDown(EventArgs e)
		{
			base.OnDropDown (e);
		}

		protected override void OnLostFocus(EventArgs e) 
		{
			base.OnLostFocus (e);
		}
		

		/// <summary>
		/// The getter returns 0 when nothing is selected. The setter picks the first entry with a
		/// matching type, and an unknown type gives index -1, which clears the selection.
		/// </summary>
		public int SelectedSymbolType
		{
			get {
				SymbolEntry s = SelectedItem as SymbolEntry;
				if( s == null )
					return 0;				
				return s.Symbol.Type;
			}

			set {
				int index = -1;
				for( int i = 0; i < Items.Count; i++ )
				{
					SymbolEntry si = (SymbolEntry) Items[i];
					if( si.Symbol.Type == value )
					{
						index = i;
						break;
					}
				}
				SelectedIndex = index;
				
			}
		}	


		
		protected override void WndProc(ref Message msg) 
		{
			base.WndProc (ref msg);
		}
		
	}
}
