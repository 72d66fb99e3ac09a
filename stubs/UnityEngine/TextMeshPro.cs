// Stand-in for TextMeshPro (TMPro): text components whose textInfo is laid out from the text. Rich-text
// tags are stripped, every character advances by a fixed width, each "\n" starts a line, and
// <link="id"> spans are recorded as link infos.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public struct TMP_CharacterInfo
    {
        public char character;
        public float origin;
        public float xAdvance;
        public float ascender;
        public float descender;
    }

    public struct TMP_LinkInfo
    {
        internal string linkId;
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;

        public string GetLinkID() => linkId;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = Array.Empty<TMP_CharacterInfo>();
        public int linkCount;
        public TMP_LinkInfo[] linkInfo = Array.Empty<TMP_LinkInfo>();
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        /// <summary>Width of every character and height of every line, as fractions of the font size.</summary>
        private const float Advance = 0.5f;
        private const float LineHeight = 1.2f;

        private string m_text = string.Empty;
        private float m_fontSize = 24f;
        [NonSerialized] private TMP_TextInfo m_textInfo;
        [NonSerialized] private string m_parsed;

        public string text
        {
            get => m_text;
            set
            {
                m_text = value ?? string.Empty;
                m_textInfo = null;
            }
        }

        public float fontSize
        {
            get => m_fontSize;
            set
            {
                m_fontSize = value;
                m_textInfo = null;
            }
        }

        /// <summary>
        /// Auto-sizing and its limits are only stored in this stub, and layout always uses
        /// fontSize. TMP with enableAutoSizing picks a size between fontSizeMin and fontSizeMax
        /// that fits the rectangle.
        /// </summary>
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }

        public TMP_TextInfo textInfo
        {
            get
            {
                // Reading textInfo here lays the text out again after text or fontSize has
                // changed. TMP does not lay out in this getter; it does so when the mesh is
                // generated, for example by ForceMeshUpdate.
                if (m_textInfo == null) Layout();
                return m_textInfo;
            }
        }

        /// <summary>The text as shown, without rich-text tags.</summary>
        public string GetParsedText()
        {
            if (m_textInfo == null) Layout();
            return m_parsed;
        }

        private void Layout()
        {
            var characters = new List<TMP_CharacterInfo>();
            var links = new List<TMP_LinkInfo>();
            var parsed = new StringBuilder();
            Rect area = transform is RectTransform rect ? rect.rect : new Rect(0f, 0f, 0f, 0f);
            float x = area.xMin, top = area.yMax;
            int openLink = -1;

            for (int i = 0; i < m_text.Length; i++)
            {
                char c = m_text[i];
                // Every well-formed tag is dropped here, whatever its name. TMP keeps a tag it
                // does not recognise as visible text.
                if (c == '<' && TryTag(i, out int end, out string tag))
                {
                    if (tag.StartsWith("link=", StringComparison.Ordinal))
                    {
                        openLink = links.Count;
                        links.Add(new TMP_LinkInfo { linkId = tag.Substring(5).Trim('"', '\''), linkTextfirstCharacterIndex = characters.Count });
                    }
                    else if (tag == "/link" && openLink >= 0)
                    {
                        TMP_LinkInfo link = links[openLink];
                        link.linkTextLength = characters.Count - link.linkTextfirstCharacterIndex;
                        links[openLink] = link;
                        openLink = -1;
                    }
                    i = end;
                    continue;
                }

                float advance = c == '\n' ? 0f : m_fontSize * Advance;
                characters.Add(new TMP_CharacterInfo
                {
                    character = c, origin = x, xAdvance = x + advance, ascender = top, descender = top - m_fontSize
                });
                parsed.Append(c);
                x += advance;
                if (c == '\n')
                {
                    x = area.xMin;
                    top -= m_fontSize * LineHeight;
                }
            }

            m_parsed = parsed.ToString();
            m_textInfo = new TMP_TextInfo
            {
                characterCount = characters.Count, characterInfo = characters.ToArray(), linkCount = links.Count, linkInfo = links.ToArray()
            };
        }

        private bool TryTag(int start, out int end, out string tag)
        {
            end = m_text.IndexOf('>', start + 1);
            tag = end > start + 1 ? m_text.Substring(start + 1, end - start - 1) : string.Empty;
            return end > 0 && tag.Length > 0 && tag.IndexOf('<') < 0;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
