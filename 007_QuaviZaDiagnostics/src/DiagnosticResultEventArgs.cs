/*
 * Event payload that carries one DiagnosticResult. The result is fixed at construction because its
 * setter is private.
 */
using System;

namespace QuaviZa.Diagnostics
{
	public class DiagnosticResultEventArgs : EventArgs
	{
		private DiagnosticResult _diagnosticResult;

		public DiagnosticResultEventArgs(DiagnosticResult result)
		{
			DiagnosticResult = result;
		}

		public DiagnosticResult DiagnosticResult
		{
			get => _diagnosticResult;
			private set => _diagnosticResult = value;
		}
	}
}
