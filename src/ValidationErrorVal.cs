/*
 * Carries a validation error reply: a type, a title, a numeric status, a trace id and an untyped
 * errors payload.
 */
using Microsoft.AspNetCore.Mvc;
using System;

namespace GalbeLor.Helper
{
    public class ValidationErrorVal
    {
        public string Type { get; set; }

        public string Title { get; set; }

        public int Status { get; set; }

        public string TraceId { get; set; }

        public object errors { get; set; }
    }
}
