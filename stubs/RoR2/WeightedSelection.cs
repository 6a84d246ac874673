// Stand-in for the game's RoR2.WeightedSelection<T>: picks a choice by weight.
using System;

namespace RoR2
{
    public class WeightedSelection<T>
    {
        [Serializable]
        public struct ChoiceInfo
        {
            public T value;
            public float weight;
        }

        public ChoiceInfo[] choices;
        public float totalWeight { get; private set; }
        public int Count { get; private set; }

        public WeightedSelection(int capacity = 8)
        {
            choices = new ChoiceInfo[capacity];
        }

        public void AddChoice(T value, float weight)
        {
            if (Count == choices.Length) Array.Resize(ref choices, Math.Max(8, Count * 2));
            choices[Count++] = new ChoiceInfo { value = value, weight = weight };
            totalWeight += weight;
        }

        public void Clear()
        {
            Array.Clear(choices, 0, Count);
            Count = 0;
            totalWeight = 0f;
        }

        public ChoiceInfo GetChoice(int i) => choices[i];

        public int EvaluateToChoiceIndex(float normalizedIndex)
        {
            if (Count == 0) throw new InvalidOperationException("Cannot evaluate an empty WeightedSelection.");
            float target = normalizedIndex * totalWeight;
            float sum = 0f;
            for (int i = 0; i < Count; i++)
            {
                sum += choices[i].weight;
                if (target < sum) return i;
            }
            return Count - 1;
        }

        public T Evaluate(float normalizedIndex) => choices[EvaluateToChoiceIndex(normalizedIndex)].value;
    }
}
