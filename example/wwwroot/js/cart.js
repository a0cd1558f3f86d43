/* cart.js */ var cart = [];
