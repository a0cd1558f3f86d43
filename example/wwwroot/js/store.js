/* store.js */ var store = { name: 'Example store' };
