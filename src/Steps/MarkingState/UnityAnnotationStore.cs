/*
 * Adds two things to the base annotation store: the engine stripping annotations, which
 * UnityLinkContext's constructor sets, and a list of stubbed metadata tokens.
 */
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Linker;
using AlreTro.EngineStripping;

namespace AlreTro.Steps.MarkingState
{
    public class UnityAnnotationStore : AnnotationStore
    {
        public EngineStrippingAnnotations EngineStripping { get; set; }
        public List<MetadataToken> StubbedTokens { get; } = new List<MetadataToken>();
    }
}
