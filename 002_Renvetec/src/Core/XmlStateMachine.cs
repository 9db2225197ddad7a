/*
 * Builds a table of callbacks keyed by element name, with null keys stored as "@default", and
 * passes it to XmlHelper.ParseXml together with the reader. The IEnumerable base and the Add
 * overloads let the table be filled with collection-initializer syntax. A nested machine is
 * wrapped in a callback that parses from Reader, so Parse must set Reader before ParseXml runs any
 * callback. The generic subclass binds a context object that callbacks receive; when a child
 * machine finishes, its context is appended to a list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace Renvetec.Core
{
    public class XmlStateMachine : IEnumerable
    {
        protected XmlReader Reader { get; private set; }

        private readonly Dictionary<string, Action> _actions = new Dictionary<string, Action>();

        public void Add(string key, Action value)
        {
            _actions.Add(key ?? "@default", value);
        }

        public void Add(Action value)
        {
            Add(null, value);
        }

        public void Add(string key, XmlStateMachine value)
        {
            Add(key, () => value.Parse(Reader));
        }

        public void Add(string key, Func<XmlStateMachine> value)
        {
            Add(key, () => value().Parse(Reader));
        }

        public void Add(XmlStateMachine value)
        {
            Add(null, value);
        }

        /// <summary>
        /// Lets a reader appear inside a collection initializer, where it parses at once using only
        /// the callbacks added before it.
        /// </summary>
        public void Add(XmlReader reader, string endElement = null)
        {
            Parse(reader, endElement);
        }

        public void Parse(XmlReader reader, string endElement = null)
        {
            Reader = reader;
            XmlHelper.ParseXml(reader, _actions, endElement);
        }

        /// <summary>
        /// Exists only so collection initializers compile; enumerating always throws.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            throw new NotSupportedException();
        }
    }

    public class XmlStateMachine<T> : XmlStateMachine
    {
        private readonly T _context;

        public XmlStateMachine(T context)
        {
            _context = context;
        }

        public void Add(string key, Action<T> value)
        {
            Add(key, () => value(_context));
        }

        public void Add(Action<T> value)
        {
            Add(() => value(_context));
        }

        public void Add<TSubType>(Func<T, XmlStateMachine<TSubType>> machine)
        {
            Add<TSubType>(null, machine);
        }
        
        public void Add<TSubType>(string key, Func<T, IList<TSubType>> list, Func<T, XmlStateMachine<TSubType>> machine)
        {
            Add(key, () =>
            {
                var subMachine = machine(_context);
                subMachine.Parse(Reader);
                // Appends the child's context, filled during its Parse, to the list selected from
                // this context.
                list(_context).Add(subMachine._context);
            });
        }

        public void Add<TSubType>(Func<TSubType> func)
        {
            Add<TSubType>(null, func);
        }

        public void Add<TSubType>(string key, Func<TSubType> func)
        {
            // If the context is itself a list, each result of func is appended to it; otherwise
            // func runs and its result is discarded.
            if (_context is IList<TSubType>)
            {
                Add(key, ctx => ((IList<TSubType>)ctx).Add(func()));
            }
            else
            {
                base.Add(key, () => { func(); });
            }
        }

        public void Add<TSubType>(string key, Func<T, XmlStateMachine<TSubType>> machine)
        {
            if (_context is IList<TSubType>)
            {
                Add(key, ctx => (IList<TSubType>)ctx, machine);
            }
            else
            {
                Add(key, () => machine(_context).Parse(Reader));
            }
        }
    }
}
