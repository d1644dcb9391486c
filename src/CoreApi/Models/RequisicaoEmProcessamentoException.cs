/*
 * Exception whose message reports that the request with the given id is still being processed.
 */
using System;

namespace CoreApi.Models
{
    public class RequisicaoEmProcessamentoException : Exception
    {
        public RequisicaoEmProcessamentoException(long idRequisicao)
            : base($"Requisição {idRequisicao} em processamento")
        {
        }
    }
}
