/*
 * Exposes a batch-processing entry point that forwards the input, the batch operation and every
 * optional callback to ProcessAndAggregate, with an identity aggregator so each batch's output
 * array is used unchanged.
 */
using System;
using System.Collections.Generic;

namespace BelroDor.Utils
{
    public partial class OperationBatchProcessor
    {
        public static List<TOutput> Process<TInput, TOutput>(
            TInput[] input,
            Func<TInput[], TOutput[]> operation,
            Func<Exception, bool> decreaseCondition = null,
            int? defaultBatchSize = null,
            Action<int, int, int> onBatchOperation = null,
            Action<Exception, int> onBatchDecrease = null)
        {
            return ProcessAndAggregate(input, operation, output => output, decreaseCondition, defaultBatchSize, onBatchOperation, onBatchDecrease);
        }
    }
}
