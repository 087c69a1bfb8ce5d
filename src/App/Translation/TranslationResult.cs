/*
 * Holds one translation outcome: the text, the detected source language, the provider name and a
 * target language. Fields are set once, by the constructor, by init accessors or by the copy made
 * in Clone. Value equality and the hash code cover all four fields, yet ToString and Deconstruct
 * expose only the first three, so two results that print identically can still be unequal when
 * their targets differ.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;

namespace App.Translation
{
    internal sealed class TranslationResult : IEquatable<TranslationResult>
    {
        private readonly string text;

        private readonly string detectedSourceLanguage;

        private readonly string providerName;

        /// <summary>
        /// The public constructor leaves this null; it is set only through the TargetLanguage init
        /// accessor or copied by Clone.
        /// </summary>
        private readonly string? targetLanguage;

        /// <summary>
        /// Lets Equals require identical runtime types; because the class is sealed, both sides
        /// always report TranslationResult.
        /// </summary>
        private Type EqualityContract
        {
            get
            {
                return typeof(TranslationResult);
            }
        }

        public string Text
        {
            get
            {
                return this.text;
            }

            init
            {
                this.text = value;
            }
        }

        public string DetectedSourceLanguage
        {
            get
            {
                return this.detectedSourceLanguage;
            }

            init
            {
                this.detectedSourceLanguage = value;
            }
        }

        public string ProviderName
        {
            get
            {
                return this.providerName;
            }

            init
            {
                this.providerName = value;
            }
        }

        internal string TargetLanguage
        {
            get
            {
                return this.targetLanguage;
            }

            init
            {
                this.targetLanguage = value;
            }
        }

        /// <summary>
        /// Only the text is required; the other two default to null and targetLanguage is not
        /// assigned here.
        /// </summary>
        public TranslationResult(string Text, string detectedSourceLanguage = null, string providerName = null)
        {
            this.text = Text;
            this.detectedSourceLanguage = detectedSourceLanguage;
            this.providerName = providerName;
        }


        [DebuggerStepThrough]
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("TranslationResult");
            builder.Append(" { ");
            if (this.PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        [DebuggerStepThrough]
        private bool PrintMembers(StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException instead of overflowing the stack if
            // formatting recurses too deeply.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Text = ");
            builder.Append(Text);
            builder.Append(", DetectedSourceLanguage = ");
            builder.Append(DetectedSourceLanguage);
            builder.Append(", ProviderName = ");
            builder.Append(ProviderName);
            return true;
        }

        public static bool operator !=(TranslationResult left, TranslationResult right)
        {
            return !(left == right);
        }

        public static bool operator ==(TranslationResult left, TranslationResult right)
        {
            // Two null references are equal; a null left operand against a non-null right is
            // unequal without calling Equals.
            return (object)left == right || ((object)left != null && left.Equals(right));
        }

        public override int GetHashCode()
        {
            // Combines the type hash and each field hash by repeated multiply-and-add, so results
            // equal under Equals share a hash; the default comparer hashes null strings to zero.
            return (((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.text)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.detectedSourceLanguage)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.providerName)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.targetLanguage);
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as TranslationResult);
        }

        public bool Equals(TranslationResult? other)
        {
            // Strings are compared ordinally and case-sensitively by the default comparer, and a
            // null field equals only null.
            return (object)this == other
                || ((object)other != null
                    && EqualityContract == other.EqualityContract
                    && EqualityComparer<string>.Default.Equals(this.text, other.text)
                    && EqualityComparer<string>.Default.Equals(this.detectedSourceLanguage, other.detectedSourceLanguage)
                    && EqualityComparer<string>.Default.Equals(this.providerName, other.providerName)
                    && EqualityComparer<string>.Default.Equals(this.targetLanguage, other.targetLanguage));
        }

        public TranslationResult Clone()
        {
            // Returns a separate instance with the same four field values, including
            // TargetLanguage, which the public constructor cannot set.
            return new TranslationResult(this);
        }

        [DebuggerStepThrough]
        private TranslationResult(TranslationResult original)
        {
            this.text = original.text;
            this.detectedSourceLanguage = original.detectedSourceLanguage;
            this.providerName = original.providerName;
            this.targetLanguage = original.targetLanguage;
        }
        /// <summary>
        /// Yields the same three values the constructor takes, leaving out TargetLanguage.
        /// </summary>
        public void Deconstruct(out string Text, out string? detectedSourceLanguage, out string? providerName)
        {
            Text = this.Text;
            detectedSourceLanguage = this.DetectedSourceLanguage;
            providerName = this.ProviderName;
        }
    }
}
