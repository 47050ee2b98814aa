/*
 * Walks a compiled XML schema from a starting element along a list of names and returns the
 * elements that may appear as children where the walk ends. FindChildElement moves one name at a
 * time, matching either the current element or one of its children case-insensitively, and
 * GetChildElements lists the final element's children. Both read the complex type's content
 * particle and flatten nested choices and sequences through GetXmlSchemaElement, which also
 * replaces element references with the elements that may substitute for them. Every method reads
 * post-compilation members, so the schema must already be compiled.
 */
using System;
using System.Collections.Generic;
using System.Xml.Schema;

namespace CompletionData {
    /// <summary>
    /// MSBuild のスキーマ情報に関する処理を提供するクラス
    /// </summary>
    public static class MSBuildXmlSchema {
        /// <summary>
        /// 子孫要素の要素リストを取得する
        /// </summary>
        /// <param name="schema"></param>
        /// <param name="elem"></param>
        /// <param name="keys"></param>
        /// <returns></returns>
        public static List<XmlSchemaElement> GetDescendantElement(XmlSchema schema, XmlSchemaElement elem, string[] keys) {
            if(schema == null) throw new ArgumentNullException();
            if(elem == null) throw new ArgumentNullException();
            if(keys == null || keys.Length <= 0) throw new ArgumentNullException();
            // A miss at any step fails the whole path, and the result is then an empty list, never
            // null.
            XmlSchemaElement targetSchemaElem = FindChildElement(schema, elem, keys);
            List<XmlSchemaElement> result = new List<XmlSchemaElement>();
            if(targetSchemaElem == null) return result;
            return GetChildElements(schema, targetSchemaElem);
        }

        /// <summary>
        /// 子要素リストを取得する
        /// </summary>
        /// <param name="schema"></param>
        /// <param name="elem"></param>
        /// <returns></returns>
        private static List<XmlSchemaElement> GetChildElements(XmlSchema schema, XmlSchemaElement elem) {
            if(schema == null) throw new ArgumentNullException();
            if(elem == null) throw new ArgumentNullException();
            List<XmlSchemaElement> childElems = new List<XmlSchemaElement>();
            XmlSchemaComplexType complexType = elem.ElementSchemaType as XmlSchemaComplexType;
            // Simple-typed elements and content with no particle have no children.
            if(complexType == null) return childElems;
            if(complexType.ContentTypeParticle == null) return childElems;
            // A content model of a single element is added as it is, without expanding references
            // or substitution groups.
            if(complexType.ContentTypeParticle is XmlSchemaElement) {
                childElems.Add(complexType.ContentTypeParticle as XmlSchemaElement);
            } else {
                List<XmlSchemaElement> resultElems = new List<XmlSchemaElement>();
                // Only choice and sequence groups are flattened; any other particle, such as
                // xs:all or a wildcard, leaves the list empty.
                if(complexType.ContentTypeParticle is XmlSchemaChoice)
                    GetXmlSchemaElement(schema, complexType.ContentTypeParticle as XmlSchemaChoice, resultElems);
                else if(complexType.ContentTypeParticle is XmlSchemaSequence)
                    GetXmlSchemaElement(schema, complexType.ContentTypeParticle as XmlSchemaSequence, resultElems);
                if(resultElems != null && resultElems.Count > 0) childElems.AddRange(resultElems);
            }
            return childElems;
        }

        /// <summary>
        /// キーを順に辿って対象の要素情報を取得する
        /// </summary>
        /// <param name="schema"></param>
        /// <param name="elem"></param>
        /// <param name="keys"></param>
        /// <returns></returns>
        private static XmlSchemaElement FindChildElement(XmlSchema schema, XmlSchemaElement elem, string[] keys) {
            XmlSchemaElement targetElem = elem;
            // Each key is resolved from the element the previous key reached; for "Project",
            // "Target" starting at a root named Project, the first step stays on the root and the
            // second finds its Target child.
            foreach(string key in keys) {
                targetElem = FindChildElement(schema, targetElem, key);
                if(targetElem == null) {
                    // The walk stops at the first miss and returns null, so later keys cannot
                    // recover a broken path.
                    break;
                }
            }
            return targetElem;
        }

        /// <summary>
        /// 対象の要素情報を取得する
        /// </summary>
        /// <param name="schema"></param>
        /// <param name="elem"></param>
        /// <returns></returns>
        private static XmlSchemaElement FindChildElement(XmlSchema schema, XmlSchemaElement elem, string targetName) {
            if(schema == null) throw new ArgumentNullException();
            if(elem == null) throw new ArgumentNullException();
            if(string.IsNullOrWhiteSpace(targetName)) throw new ArgumentNullException();
            XmlSchemaElement result = null;
            // A key naming the current element keeps the walk in place, which lets paths begin
            // with the root's name; since this check comes first, a child named like its parent
            // can never be reached.
            if(string.Equals(elem.Name, targetName, StringComparison.CurrentCultureIgnoreCase)) {
                return elem;
            }
            XmlSchemaComplexType complexType = elem.ElementSchemaType as XmlSchemaComplexType;
            if(complexType == null) return result;
            if(complexType.ContentTypeParticle == null) return result;
            // Only direct children of the content model are searched, after references are
            // expanded, not deeper descendants.
            if(complexType.ContentTypeParticle is XmlSchemaElement) {
                XmlSchemaElement childElem = complexType.ContentTypeParticle as XmlSchemaElement;
                if(string.Equals(childElem.Name, targetName, StringComparison.CurrentCultureIgnoreCase))
                    result = childElem;
            } else {
                List<XmlSchemaElement> resultElems = new List<XmlSchemaElement>();
                if(complexType.ContentTypeParticle is XmlSchemaChoice)
                    GetXmlSchemaElement(schema, complexType.ContentTypeParticle as XmlSchemaChoice, resultElems);
                else if(complexType.ContentTypeParticle is XmlSchemaSequence)
                    GetXmlSchemaElement(schema, complexType.ContentTypeParticle as XmlSchemaSequence, resultElems);

                if(resultElems != null && resultElems.Count > 0) {
                    // Names compare case-insensitively here, while GetXmlSchemaElement removes
                    // duplicates by exact name, so children differing only in case are both kept
                    // and the first in list order is returned.
                    result = resultElems.Find(c => string.Equals(c.Name, targetName, StringComparison.CurrentCultureIgnoreCase));
                }
            }
            return result;
        }

        /// <summary>
        /// XML スキーマの要素を取得する
        /// </summary>
        /// <param name="schema"></param>
        /// <param name="particle"></param>
        /// <param name="foundElements"></param>
        private static void GetXmlSchemaElement(XmlSchema schema, XmlSchemaGroupBase particle, List<XmlSchemaElement> foundElements) {
            if(schema == null) throw new ArgumentNullException();
            if(particle == null) throw new ArgumentNullException();
            if(foundElements == null) foundElements = new List<XmlSchemaElement>();
            if(particle.Items == null || particle.Items.Count <= 0) return;
            // Nested choices and sequences are walked depth first, so children keep the order the
            // schema lists them, and occurrence limits are not read.
            foreach(XmlSchemaObject item in particle.Items) {
                if(item is XmlSchemaChoice) {
                    GetXmlSchemaElement(schema, item as XmlSchemaChoice, foundElements);
                } else if(item is XmlSchemaSequence) {
                    GetXmlSchemaElement(schema, item as XmlSchemaSequence, foundElements);
                } else if(item is XmlSchemaElement) {
                    XmlSchemaElement xse = item as XmlSchemaElement;
                    // A reference gives every element that names it as its substitution group, and
                    // the referenced element itself unless it is an abstract head such as a task group.
                    if(xse.RefName != null && !string.IsNullOrWhiteSpace(xse.RefName.Name)) {
                        // For a reference to global element H, with global elements A and B
                        // declaring substitutionGroup H, the list is A, B; H goes in front, giving
                        // H, A, B, only when H is not abstract.
                        List<XmlSchemaElement> foundSubGroups = FindElementBySubstitutionGroup(schema, xse);
                        XmlSchemaElement refElem = schema.Elements[xse.RefName] as XmlSchemaElement;
                        if(refElem != null && !refElem.IsAbstract) foundSubGroups.Insert(0, refElem);
                        // Names already collected are skipped, so an element reachable through two
                        // references appears once.
                        List<XmlSchemaElement> addSubGroups = foundSubGroups.FindAll(elem => {
                            return foundElements.Exists(f => elem.Name == f.Name) == false;
                        });
                        foundElements.AddRange(addSubGroups);
                    } else if(foundElements.Exists(elem => elem.Name == xse.Name) == false) foundElements.Add(xse);
                }
            }
        }

        /// <summary>
        /// サブグループ要素を取得する
        /// </summary>
        /// <param name="schema"></param>
        /// <param name="elem"></param>
        /// <returns></returns>
        private static List<XmlSchemaElement> FindElementBySubstitutionGroup(XmlSchema schema, XmlSchemaElement elem) {
            if(schema == null) throw new ArgumentNullException();
            if(elem == null) throw new ArgumentNullException();
            List<XmlSchemaElement> subGroupElems = new List<XmlSchemaElement>();
            // Only references are expanded; a local element declaration gives an empty list.
            if(elem.RefName == null || string.IsNullOrWhiteSpace(elem.RefName.Name)) return subGroupElems;
            foreach(XmlSchemaObject obj in schema.Elements.Values) {
                XmlSchemaElement se = obj as XmlSchemaElement;
                // Only direct members are found: an element whose head is itself a member of H is
                // left out. Elements with no group have an empty qualified name, which never
                // equals the non-blank reference name checked above.
                if(elem.RefName.Name == se.SubstitutionGroup.Name &&
                    elem.RefName.Namespace == se.SubstitutionGroup.Namespace) subGroupElems.Add(se);
            }
            return subGroupElems;
        }

    }
}
