/*
 * Merges one XML document into another, changing the destination and returning it. The source tree
 * is walked recursively, and each source element is paired with a destination child of the same
 * name and namespace. The pair is chosen by the key, name or type attribute, in that order, or
 * else by position among same-named siblings. Unmatched elements are created, then the source
 * element's first text node and all its attributes are copied onto the pair before its children
 * are merged under it. Non-element source nodes, such as comments, are not copied.
 */
using System;
using Microsoft.Win32;

namespace InstallerUtilities
{
	static class XmlDocumentMergeController
	{
		public static System.Xml.XmlDocument MergeDocuments (System.Xml.XmlDocument sourceDoc, System.Xml.XmlDocument destDoc)
		{
			UpdateExistingElementsAndAttribs(sourceDoc, destDoc);

			return destDoc;
		}

		private static void UpdateExistingElementsAndAttribs (System.Xml.XmlDocument fromXdoc, System.Xml.XmlDocument toXdoc)
		{
			UpdateExistingElementsAndAttribsRecurse(fromXdoc.ChildNodes, toXdoc);
		}

    /// <summary>
    /// Captures the text before the first comma, so "A.B, Lib, Version=1" and "A.B, Lib, Version=2"
    /// both yield "A.B".
    /// </summary>
    private static System.Text.RegularExpressions.Regex _typeParsePattern = new System.Text.RegularExpressions.Regex("([^,]+),");

		private static void UpdateExistingElementsAndAttribsRecurse (System.Xml.XmlNodeList fromNodes, System.Xml.XmlNode toParentNode)
		{
			foreach (System.Xml.XmlNode node in fromNodes)
			{
				if (node.NodeType == System.Xml.XmlNodeType.Element)
				{
          // count the same-named elements before this one, as the destination's are counted
          int iSameElementIndex = 0;
          // For example, the third <add> with no key, name or type attribute gets index 2 and
          // pairs with the third same-named child in the destination.
          for (System.Xml.XmlNode sibling = node.PreviousSibling; sibling != null; sibling = sibling.PreviousSibling)
          {
            if (sibling.NodeType == System.Xml.XmlNodeType.Element && node.Name.Equals(sibling.Name, StringComparison.InvariantCultureIgnoreCase) && (node.NamespaceURI == sibling.NamespaceURI)) ++iSameElementIndex;
          }

          //look for a matching element
          System.Xml.XmlNode matchingDestinationNode;
					if (node.Attributes["key"] != null)
					{
            matchingDestinationNode = SelectSingleNodeMatchingNamespaceURI(toParentNode, node, node.Attributes["key"]);
					}
					else if (node.Attributes["name"] != null)
					{
            matchingDestinationNode = SelectSingleNodeMatchingNamespaceURI(toParentNode, node, node.Attributes["name"]);
					}
          else if (node.Attributes["type"] != null)
					{
            matchingDestinationNode = SelectSingleNodeMatchingNamespaceURI(toParentNode, node, node.Attributes["type"]);
					}
					else
					{
            matchingDestinationNode = SelectSingleNodeMatchingNamespaceURI(toParentNode, node, iSameElementIndex);
					}
					//if no match found, create element
					if (matchingDestinationNode == null)
					{
            if (node == null) throw new ApplicationException("node is null");
            if (node.Name == null) throw new ApplicationException("node.Name is null");
            if (toParentNode == null) throw new ApplicationException("toParentNode is null");
            if (toParentNode.OwnerDocument == null) throw new ApplicationException("toParentNode.OwnerDocument is null");
            // At the top level both parents are documents named "#document", so this check passes
            // there. Deeper down, it requires the paired destination parent to have the same name
            // as the source parent.
            if (node.ParentNode.Name != toParentNode.Name) throw new ApplicationException("node.ParentNode.Name != toParentNode.Name: " + node.ParentNode.Name + " != " + toParentNode.Name);
            // create and append element
            try
            {
              matchingDestinationNode = toParentNode.AppendChild(toParentNode.OwnerDocument.CreateElement(node.Name, node.NamespaceURI));
            }
            catch (Exception ex)
            {
              throw new ApplicationException("ex during toNode = toParentNode.AppendChild() - " + Windows.GetExceptionMessages(ex));
            }
					}
          // update node value
          System.Xml.XmlNode textElement = GetTextElement(node);
          if (textElement != null)
          {
            matchingDestinationNode.InnerText = textElement.InnerText;
          }

          // copy source attributes onto matching node, adding those it lacks
          foreach (System.Xml.XmlAttribute attrib in node.Attributes)
          {
            System.Xml.XmlAttribute toAttrib = matchingDestinationNode.Attributes[attrib.Name];

            if (toAttrib == null)
            {
              toAttrib = matchingDestinationNode.Attributes.Append(matchingDestinationNode.OwnerDocument.CreateAttribute(attrib.Name));
            }

            toAttrib.InnerText = attrib.InnerText;
          }
          ((System.Xml.XmlElement)matchingDestinationNode).IsEmpty = !matchingDestinationNode.HasChildNodes;
					UpdateExistingElementsAndAttribsRecurse(node.ChildNodes, matchingDestinationNode);
				}
			}
		}


		private static System.Xml.XmlNode GetTextElement (System.Xml.XmlNode node)
		{
			foreach (System.Xml.XmlNode child in node.ChildNodes)
			{
				if (child.NodeType == System.Xml.XmlNodeType.Text)
					return child;
			}
			return null;
		}

		private static System.Xml.XmlNode SelectSingleNodeMatchingNamespaceURI (System.Xml.XmlNode node, System.Xml.XmlNode sourceNode)
		{
			return SelectSingleNodeMatchingNamespaceURI(node, sourceNode, null);
		}
		private static System.Xml.XmlNode SelectSingleNodeMatchingNamespaceURI (System.Xml.XmlNode node, System.Xml.XmlNode sourceNode, int iSameElement)
		{
      return SelectSingleNodeMatchingNamespaceURI(node, sourceNode, null, iSameElement);
		}
		private static System.Xml.XmlNode SelectSingleNodeMatchingNamespaceURI (System.Xml.XmlNode node, System.Xml.XmlNode sourceNode, System.Xml.XmlAttribute keyAttrib)
		{
			return SelectSingleNodeMatchingNamespaceURI(node, sourceNode, keyAttrib, 0);
		}
    private static System.Xml.XmlNode SelectSingleNodeMatchingNamespaceURI(System.Xml.XmlNode node, System.Xml.XmlNode sourceNode, System.Xml.XmlAttribute keyAttrib, int iSameElement)
		{
			System.Xml.XmlNode returnNode = null;
      int iElemCount = -1;
			// Names and namespaces are compared case-insensitively here.
			foreach (System.Xml.XmlNode child in node.ChildNodes)
			{
				if (child.Name.Equals(sourceNode.Name, StringComparison.InvariantCultureIgnoreCase) && child.NamespaceURI.Equals(sourceNode.NamespaceURI, StringComparison.InvariantCultureIgnoreCase))
				{
          ++iElemCount;

          if (keyAttrib == null)
          {
            /* if named elem occurs more times than current node, keep going until matching count found */
            if (iElemCount != iSameElement) continue;
            return child;
          }

          if (child.Attributes[keyAttrib.Name] != null && child.Attributes[keyAttrib.Name].InnerText.Equals(keyAttrib.InnerText, StringComparison.InvariantCultureIgnoreCase))
          {
            // The loop keeps going after a hit, so when several children match, the last one is
            // returned.
            returnNode = child;
          }
          else if (keyAttrib != null && keyAttrib.Name.Equals("type", StringComparison.InvariantCultureIgnoreCase) && child.Attributes[keyAttrib.Name] != null)
					{
            System.Text.RegularExpressions.Match childTypeMatch = _typeParsePattern.Match(child.Attributes[keyAttrib.Name].InnerText);
            System.Text.RegularExpressions.Match keyTypeMatch = _typeParsePattern.Match(keyAttrib.InnerText);

            if (childTypeMatch.Success && keyTypeMatch.Success && childTypeMatch.Result("$1") == keyTypeMatch.Result("$1"))
						{
							returnNode = child;
						}
					}
				}
			}
			return returnNode;
		}
	}
}
