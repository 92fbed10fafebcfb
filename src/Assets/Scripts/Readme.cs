/*
 * A ScriptableObject asset holding a title, an icon, three style sheets and sections, each with a
 * heading, text and a link.
 */
using UnityEngine;
using UnityEngine.UIElements;


public class Readme : ScriptableObject
{
	public UnityEngine.UIElements.StyleSheet commonStyle;
	public UnityEngine.UIElements.StyleSheet darkStyle;
	public UnityEngine.UIElements.StyleSheet lightStyle;
	public Texture2D icon;
	public string title;
	public Section[] sections;
	public bool loadedLayout;

	/// <summary>
	/// Marked serializable so that Unity saves each section's fields inside the asset.
	/// </summary>
	[System.Serializable]
	public class Section
	{
		public string heading, text, linkText, url;
	}
}
