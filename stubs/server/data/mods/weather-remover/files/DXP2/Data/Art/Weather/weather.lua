Rain = false
Snow = false
