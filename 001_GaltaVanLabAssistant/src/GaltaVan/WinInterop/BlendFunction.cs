namespace GaltaVan.WinInterop
{
	/// <summary>
	/// Used by Winterops user32 related methods.
	/// </summary>
	internal struct BLENDFUNCTION
	{
		/// <summary>
		/// Field order and byte sizes must match the native BLENDFUNCTION layout.
		/// </summary>
		internal byte BlendOp;
		internal byte BlendFlags;
		internal byte SourceConstantAlpha;
		internal byte AlphaFormat;
	}
}
