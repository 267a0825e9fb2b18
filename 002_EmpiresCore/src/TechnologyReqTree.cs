/*
 * Builds a boolean requirement expression over technologies from JSON and evaluates it for an
 * empire. A JSON string names a technology, an object with a Not key negates its child, and
 * objects with And or Or hold an array of two or more children, which SetAndOrNode folds into a
 * right-nested chain of binary nodes. Evaluate walks the tree recursively, and Expression prints
 * it in prefix form such as And(A Not(B)).
 */
using System;
using System.Diagnostics.Contracts;
using Empires.Core.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Empires.Core
{
    [Serializable]
    public sealed class InvalidTechnologyReqTree : EmpiresException
    {
        public InvalidTechnologyReqTree(string message, JToken root) : base($"{message}: {root}") { }
    }

    // Node encoded in a JSON structure, representing the boolean equation needed for a technology.
    public sealed class TechnologyReqTree : IDeserializable
    {
        private enum Type { True, Tech, Not, And, Or, }

        [Pure]
        public bool Evaluate(Empire empire)
        {
            Contract.Requires<ArgumentNullException>(empire != null, "empire != null");
            // A fresh tree that is never deserialized, or whose object has none of the Not, And or
            // Or keys, keeps the default True type and passes every empire; And and Or
            // short-circuit.
            switch (type)
            {
                case Type.True:
                    return true;
                case Type.Tech:
                    return empire.HasResearched(value);
                case Type.Not:
                    return !left.Evaluate(empire);
                case Type.And:
                    return left.Evaluate(empire) && right.Evaluate(empire);
                case Type.Or:
                    return left.Evaluate(empire) || right.Evaluate(empire);
                default:
                    return false;
            }
        }

        [Pure]
        public string Expression()
        {
            string str;
            if (type == Type.True)
                str = "True";
            else if (type == Type.Tech)
                str = value.Name;
            else
            {
                str = type == Type.Not ? "Not" : type == Type.And ? "And" : "Or";
                str += '(';
                str += left.Expression();
                // Not nodes have only a left child, so right is null and nothing follows it.
                if (right != null)
                {
                    str += ' ';
                    str += right.Expression();
                }
                str += ')';
            }
            return str;
        }

        [Pure]
        public bool IsTrue() => type == Type.True;

        private void SetAndOrNode(JToken root, JToken child) // root is needed for error context
        {
            var jArray = child as JArray;
            if (jArray == null) throw new InvalidTechnologyReqTree("Invalid type for element", root);
            if (jArray.Count < 2) throw new InvalidTechnologyReqTree("Element doesn't have enough children", root);

            if (jArray.Count == 2)
            {
                left = new TechnologyReqTree();
                left.Deserialize(jArray[0]);
                right = new TechnologyReqTree();
                right.Deserialize(jArray[1]);
            }
            else
            {
                // Three or more children: the first becomes left, then it is removed from the
                // array and the same root is parsed again as right, so And over A, B, C becomes
                // And(A And(B C)). RemoveAt edits the caller's JSON in place, so after loading the
                // array holds only its last two items.
                left = new TechnologyReqTree();
                left.Deserialize(jArray[0]);
                jArray.RemoveAt(0);
                right = new TechnologyReqTree();
                right.Deserialize(root);
            }
        }

        #region IDeserializable members

        public void Deserialize(JToken root)
        {
            Contract.Requires<ArgumentNullException>(root != null, "root != null");
            // Tokens other than strings and objects, such as numbers or arrays, leave the node
            // unchanged.
            switch (root.Type)
            {
                case JTokenType.String:
                    type = Type.Tech;
                    value = Technology.Obtain((string) root);
                    break;
                case JTokenType.Object:
                    JToken child;
                    if ((child = root["Not"]) != null)
                    {
                        type = Type.Not;
                        left = new TechnologyReqTree();
                        left.Deserialize(child);
                    }
                    else if ((child = root["And"]) != null)
                    {
                        type = Type.And;
                        SetAndOrNode(root, child);
                    }
                    else if ((child = root["Or"]) != null)
                    {
                        type = Type.Or;
                        SetAndOrNode(root, child);
                    }
                    break;
            }
        }

        #endregion

        private Type type;
        private Technology value;
        private TechnologyReqTree left, right;
    }
}
